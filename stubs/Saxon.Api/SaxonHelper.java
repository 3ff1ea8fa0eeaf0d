// Заглушка (stubs/Saxon.Api): помощник, через который Saxon.Api для .NET передает компиляцию и
// выполнение XQuery настоящему Saxon-HE для Java (пакет Debian libsaxonhe-java).
// Вход (stdin, UTF-8, части через \0): запрос, затем переменные: имя, "a" и значение либо число
// значений и сами значения. Выход: O - скомпилирован; S/D строка\nсообщение - статическая или
// динамическая ошибка; N или V и сериализованный результат (N - один узел).
import java.io.*;
import java.nio.charset.StandardCharsets;
import java.util.*;
import javax.xml.transform.ErrorListener;
import javax.xml.transform.TransformerException;
import net.sf.saxon.s9api.*;

public class SaxonHelper {
    public static void main(String[] args) throws Exception {
        PrintStream out = new PrintStream(new FileOutputStream(FileDescriptor.out), true, "UTF-8");
        String[] parts = new String(System.in.readAllBytes(), StandardCharsets.UTF_8).split("\0", -1);
        Processor proc = new Processor(false);
        XQueryCompiler compiler = proc.newXQueryCompiler();
        compiler.setErrorListener(new ErrorListener() {
            public void warning(TransformerException e) { }
            public void error(TransformerException e) { }
            public void fatalError(TransformerException e) { }
        });
        XQueryExecutable exe;
        try {
            exe = compiler.compile(parts[0]);
        } catch (SaxonApiException e) {
            out.print("S" + e.getLineNumber() + "\n" + e.getMessage());
            return;
        }
        if (args[0].equals("compile")) {
            out.print("O");
            return;
        }
        XQueryEvaluator ev = exe.load();
        for (int i = 1; i + 1 < parts.length; ) {
            QName name = new QName(parts[i++]);
            if (parts[i].equals("a")) {
                ev.setExternalVariable(name, new XdmAtomicValue(parts[i + 1]));
                i += 2;
            } else {
                List<XdmItem> items = new ArrayList<>();
                for (int n = Integer.parseInt(parts[i++]); n > 0; n--) {
                    items.add(new XdmAtomicValue(parts[i++]));
                }
                ev.setExternalVariable(name, new XdmValue(items));
            }
        }
        try {
            XdmValue result = ev.evaluate();
            StringWriter sw = new StringWriter();
            Serializer ser = proc.newSerializer(sw);
            ser.setOutputProperty(Serializer.Property.OMIT_XML_DECLARATION, "yes");
            ser.serializeXdmValue(result);
            out.print((result.size() == 1 && result.itemAt(0) instanceof XdmNode ? "N" : "V") + sw);
        } catch (SaxonApiException e) {
            out.print("D" + e.getLineNumber() + "\n" + e.getMessage());
        }
    }
}
