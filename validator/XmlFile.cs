using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

using NLog;

namespace validator
{
  /// <summary>
  /// Обработка xml-файла.
  /// </summary>
  public class XmlFile
  {
    /// <summary>
    /// Ссылка на класс <c>Validator</c>.
    /// </summary>
    protected Validator _val;

    /// <summary>
    /// Xml-дерево.
    /// </summary>
    protected XDocument _xDoc;

    /// <summary>
    /// Набор xml-схем.
    /// </summary>
    protected XmlSchemaSet _xmlSchemaSet;

    /// <summary>
    /// Xml-дерево.
    /// </summary>
    public XDocument XDoc { get { return _xDoc; } }


    /// <summary>
    /// Набор xml-схем.
    /// </summary>
    public XmlSchemaSet XmlSchemaSet
    {
      // A schema set must be assigned before LoadWithValidation with XSD checking on, and before
      // Validate or the namespace check, or they throw.
      get { return _xmlSchemaSet; }
      set { _xmlSchemaSet = value; }
    }

    /// <summary>
    /// Выполнять ли проверку xml-файла на соответствие XSD-схеме.
    /// </summary>
    protected bool _isCheckXsd;

    /// <summary>
    /// Выполнять ли проверку xml-файла на соответствие XSD-схеме.
    /// </summary>
    public bool IsCheckXsd 
    { 
      // Read only by LoadWithValidation; Validate always checks against the schemas whatever this
      // flag says.
      get { return _isCheckXsd; }
      set { _isCheckXsd = value; }
    }

    /// <summary>
    /// Выполнять ли проверку xml-файла на наличие пространства имен по умолчанию.
    /// </summary>
    protected bool _isCheckNotExistsDefaultNS;

    /// <summary>
    /// Выполнять ли проверку xml-файла на наличие пространства имен по умолчанию.
    /// </summary>
    public bool IsCheckNotExistsDefaultNS 
    { 
      // Read only by LoadWithValidation, where a root without any namespace makes the whole load
      // fail.
      get { return _isCheckNotExistsDefaultNS; }
      set { _isCheckNotExistsDefaultNS = value; }
    }

    /// <summary>
    /// Выполнять ли проверку xml-файла на соответствие пространства имен корневого элемента пространству имен XSD-схемы.
    /// </summary>
    protected bool _isCheckXsdTargetNSEqualToRootNS;

    /// <summary>
    /// Выполнять ли проверку xml-файла на соответствие пространства имен корневого элемента пространству имен XSD-схемы.
    /// </summary>
    public bool IsCheckXsdTargetNSEqualToRootNS
    {
      // Read by both LoadWithValidation and Validate; a mismatch becomes an entry in XsdErrors.
      get { return _isCheckXsdTargetNSEqualToRootNS; }
      set { _isCheckXsdTargetNSEqualToRootNS = value; }
    }

    /// <summary>
    /// Пространство имен по умолчанию.
    /// Там берется корневой элемент, либо пространство имен, заданное в корневом
    /// элементе с префиксом xmlns.
    /// </summary>
    protected string _defaultNS;

    /// <summary>
    /// Пространство имен по умолчанию.
    /// </summary>
    public string DefaultNS { get { return _defaultNS; } }

    /// <summary>
    /// Ошибки соответствия схемам XSD.
    /// </summary>
    protected List<string> _xsdErrors;

    /// <summary>
    /// Ошибки соответствия схемам XSD.
    /// </summary>
    public List<string> XsdErrors { get { return _xsdErrors; } }

    /// <summary>
    /// Есть ли ошибки соответстваи схемам XSD.
    /// </summary>
    public bool HasXsdErrors { get { return _xsdErrors.Count > 0; } }

    /// <summary>
    /// Менеджер пространств имен.
    /// </summary>
    protected XmlNamespaceManager _xnm;

    /// <summary>
    /// Менеджер пространств имен.
    /// </summary>
    public XmlNamespaceManager Xnm { get { return _xnm; } }

    /// <summary>
    /// Имя файла, который был загружен в XmlDOM.
    /// </summary>
    protected string _filename;

    /// <summary>
    /// Имя файла, который был загружен в XmlDOM.
    /// </summary>
    public string Filename { get { return _filename; } }


    /// <summary>
    /// Создает обработчик xml-файла.
    /// </summary>
    public XmlFile(Validator val)
    {
      _val = val;
      _xDoc = null;
      _xmlSchemaSet = null;
      _isCheckXsd = false;
      _isCheckNotExistsDefaultNS = false;
      _isCheckXsdTargetNSEqualToRootNS = false;
      _defaultNS = String.Empty;
      _xsdErrors = new List<string>();
      _xnm = null;
      _filename = String.Empty;
    }


    /// <summary>
    /// Загрузка xml-файла в XMLDOM и выполнение на ней проверок,
    /// если назначен соответствующий класс-обработчик.
    /// </summary>
    /// <param name="filename">полный путь к файлу</param>
    /// <param name="isSetLineInfo">задавать ли атрибутам документа имя файла, а элементам номер строки в файле</param>
    public void LoadWithValidation(string filename, bool isSetLineInfo)
    {
      NLogger.Log.Trace(String.Format("Загрузка xml-файла в XMLDOM {0}", filename));
      XmlReader reader = null;
      XmlReaderSettings settings = new XmlReaderSettings();
      List<string> xsdInnerErrors = new List<string>();
      _filename = filename;
      _defaultNS = String.Empty;
      _xsdErrors.Clear();
      try
      {
        // CloseInput makes Close on the reader also close the file stream it opened from the path.
        settings.CloseInput = true;

        if (_isCheckXsd)
        {
          // With XSD checking on, an empty or missing schema set is a usage error and throws
          // before the file is opened.
          if (_xmlSchemaSet == null || (_xmlSchemaSet != null && _xmlSchemaSet.Count == 0))
          {
            throw new Exception
              (
                String.Format("Попытка выполнить валидацию по XSD-схеме файла ({0}) без XSD-схемы", filename)
              );
          }
          settings.ValidationType = ValidationType.Schema;
          settings.Schemas = _xmlSchemaSet;
          settings.ValidationEventHandler +=
            new System.Xml.Schema.ValidationEventHandler
              (
                (object o, System.Xml.Schema.ValidationEventArgs e) => 
                {
                  // Each message is prefixed with the line and position from the validator, for
                  // example "Строка 12, позиция 5: " followed by the validator's text.
                  xsdInnerErrors.Add
                    (
                      "Строка " + e.Exception.LineNumber + ", позиция " + e.Exception.LinePosition + ": " + e.Message
                    );
                }
              );
        }

        // Schema validation happens while XDocument.Load pulls nodes through this reader, so the
        // handler above fires during the load; with no handler attached, the first schema error
        // would be thrown as an exception instead of being collected.
        reader = XmlReader.Create(filename, settings);
        // With SetLineInfo, the elements keep their line numbers, which Validate later puts into
        // its messages.
        _xDoc = XDocument.Load(reader, isSetLineInfo ? LoadOptions.SetLineInfo : LoadOptions.None);

        // CheckNotExistDefaultNS is not wrapped here, so a root without any namespace ends the
        // whole load with an exception and no namespace manager is built.
        if (_isCheckNotExistsDefaultNS)
        {
          CheckNotExistDefaultNS();
        }

        if (_isCheckXsdTargetNSEqualToRootNS)
        {
          // A namespace mismatch is added as one more validation message instead of ending the
          // load, so the caller sees it next to the XSD errors.
          try 
          {
            CheckXsdTargetNSEqualToRootNS();
          } 
          catch (Exception ex)
          {
            xsdInnerErrors.Add(ex.Message);
          }
        }

        // The namespace manager reuses the reader's name table, so it has to be built before the
        // reader is closed in finally.
        _xnm = new XmlNamespaceManager(reader.NameTable);

        // OnLoad is called only after the document, its default namespace and the namespace
        // manager are set, so an override can use all of them; if it throws, the schema errors
        // collected so far are still added in finally.
        OnLoad();
      }
      catch (XmlException ex)
      {
        throw ex;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        if (reader != null)
        {
          reader.Close();
        }
        // Runs in finally, so errors gathered before a failure still reach XsdErrors even when the
        // load throws; the list was cleared at the start, so it holds only this file's messages.
        _xsdErrors.AddRange(xsdInnerErrors);
      }
    }



    /// <summary>
    /// Загрузка xml-файла в XMLDOM без выполенения каких-либо проверок.
    /// </summary>
    /// <param name="filename">полный путь к файлу</param>
    /// <param name="isSetLineInfo">задавать ли атрибутам документа имя файла, а элементам номер строки в файле</param>
    public void Load(string filename, bool isSetLineInfo)
    {
      NLogger.Log.Trace(String.Format("Загрузка xml-файла в XMLDOM {0}", filename));
      XmlReader reader = null;
      XmlReaderSettings settings = new XmlReaderSettings();
      _filename = filename;
      _defaultNS = String.Empty;
      // Plain loading clears earlier errors, so HasXsdErrors is false afterwards even when the
      // file breaks its schemas.
      _xsdErrors.Clear();
      try
      {
        settings.CloseInput = true;

        reader = XmlReader.Create(filename, settings);
        _xDoc = XDocument.Load(reader, isSetLineInfo ? LoadOptions.SetLineInfo : LoadOptions.None);
        _xnm = new XmlNamespaceManager(reader.NameTable);

        OnLoad();
      }
      catch (XmlException ex)
      {
        throw ex;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        if (reader != null)
        {
          reader.Close();
        }
      }
    }

    /// <summary>
    /// Проверка xml-файла на соответствие набору XSD-схем.
    /// </summary>
    public void Validate()
    {
      List<string> xsdInnerErrors = new List<string>();
      // The default namespace is cleared but not found again here, so DefaultNS stays empty after
      // Validate until CheckNotExistDefaultNS runs.
      _defaultNS = String.Empty;
      _xsdErrors.Clear();
      try
      {
        if (String.IsNullOrEmpty(_filename))
        {
          throw new Exception
            (
              String.Format("Попытка выполнить валидацию неизвестного файла")
            );
        }

        if (_xDoc == null)
        {
          throw new Exception
            (
              String.Format("Попытка выполнить валидацию файла ({0}) при незагруженном файле", _filename)
            );
        }

        if (_xmlSchemaSet == null || (_xmlSchemaSet != null && _xmlSchemaSet.Count == 0))
        {
          throw new Exception
            (
              String.Format("Попытка выполнить валидацию по XSD-схеме файла ({0}) без XSD-схемы", _filename)
            );
        }

        // Validation runs on the document already in memory, so line numbers in these messages
        // come from the line info kept at load time; for a document loaded without SetLineInfo
        // they are usually zero.
        _xDoc.Validate(_xmlSchemaSet, 
          (object o, System.Xml.Schema.ValidationEventArgs e) => 
          {
            xsdInnerErrors.Add("Строка " + e.Exception.LineNumber + ", позиция " + e.Exception.LinePosition + ": " + e.Message);
          }
        );

        if (_isCheckXsdTargetNSEqualToRootNS)
        {
          try
          {
            CheckXsdTargetNSEqualToRootNS();
          }
          catch (Exception ex)
          {
            xsdInnerErrors.Add(ex.Message);
          }
        }

      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        _xsdErrors.AddRange(xsdInnerErrors);
      }
    }

    /// <summary>
    /// Проверка xml-файла на наличие пространства имен по умолчанию.
    /// Там берется корневой элемент, либо пространство имен, заданное в корневом
    /// элементе с префиксом xmlns.
    /// </summary>
    public void CheckNotExistDefaultNS()
    {
      _defaultNS = String.Empty;
      try
      {
        if (String.IsNullOrEmpty(_filename))
        {
          throw new Exception
            (
              String.Format("Попытка проверить на наличие пространства имен по умолчанию в неизвестном файле")
            );
        }

        if (_xDoc == null)
        {
          throw new Exception
            (
              String.Format(
                "Попытка проверить на наличие пространства имен по умолчанию в файле ({0}) при незагруженном файле", _filename)
            );
        }

        // An explicit xmlns declaration on the root takes priority; otherwise the root's own
        // namespace is used, for example when it is bound through a prefix.
        if (_xDoc.Root.GetDefaultNamespace() != XNamespace.None)
        {
          _defaultNS = _xDoc.Root.GetDefaultNamespace().NamespaceName;
        }
        else if (_xDoc.Root.Name.Namespace != XNamespace.None)
        {
          _defaultNS = _xDoc.Root.Name.NamespaceName;
        }
        else
        {
          // A root without any namespace is reported as an exception rather than a collected
          // message.
          throw new Exception(
            String.Format("В файле ({0}) отсутствует пространство имен по умолчанию", _filename));
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Проверка xml-файла на соответствие корневого элемента XML с целевым пространством имен XSD-схемы
    /// </summary>
    public void CheckXsdTargetNSEqualToRootNS()
    {
      XmlSchema schema = null;
      try
      {
        if (String.IsNullOrEmpty(_filename))
        {
          throw new Exception
            (
              String.Format("Попытка проверить на соответствие пространства имен корневого элемента в неизвестном файле")
            );
        }

        if (_xDoc == null)
        {
          throw new Exception
            (
              String.Format(
                "Попытка проверить на соответствие пространства имен корневого элемента файла ({0}) целевому пространству имен XSD-схемы при незагруженном файле", _filename)
            );
        }

        if (_xmlSchemaSet != null && _xmlSchemaSet.Count > 0)
        {
          // Only the first schema the set returns is kept, and only to put its targetNamespace
          // into the message; the check itself looks the root namespace up in the whole set.
          foreach (XmlSchema sch in _xmlSchemaSet.Schemas())
          {
            schema = sch;
            break;
          }
          // Contains matches against the target namespaces of all schemas in the set, so a root in
          // the namespace of any loaded schema passes.
          if (!_xmlSchemaSet.Contains(_xDoc.Root.Name.NamespaceName))
          {
            throw new Exception(
              String.Format("В файле ({0}) пространство имен ({1}) корневого элемента ({2}) не соответствует целевому пространству имен ({3})", 
              _filename, 
              _xDoc.Root.Name.NamespaceName, 
              _xDoc.Root.Name, 
              schema.TargetNamespace
              )
            );
          }
        }
        else
        {
          throw new Exception(
            String.Format(
              "Попытка проверить на соответствие пространства имен корневого элемента файла ({0}) целевому пространству имен XSD-схемы без XSD-схемы", _filename)
          );
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }







    #region STATIC

    /// <summary>
    /// Выполняет проверку файла на на соответствие набору XSD-схем.
    /// </summary>    
    /// <param name="filename">полный путь к файлу</param>
    /// <param name="xsdfilenames">список путей к XSD-схемам</param>
    /// <returns>список ошибок соответствия схемам XSD</returns>
    public static List<string> ValidateFile(string filename, List<string> xsdfilenames)
    {
      // The schemas are loaded and compiled again on every call; to check many files, build the
      // set once and pass it to the other overload.
      return ValidateFile(filename, LoadSchemasFromFiles(xsdfilenames));
    }
    /// <summary>
    /// Выполняет проверку файла на на соответствие набору XSD-схем.
    /// </summary>    
    /// <param name="filename">полный путь к файлу</param>
    /// <param name="xmlSchemaSet">набор XSD-схем</param>
    /// <returns>список ошибок соответствия схемам XSD</returns>
    public static List<string> ValidateFile(string filename, XmlSchemaSet xmlSchemaSet)
    {
      List<string> xsdErrors = new List<string>();
      XmlReader reader = null;
      XmlReaderSettings settings = new XmlReaderSettings();
      try
      {
        if (String.IsNullOrEmpty(filename))
        {
          throw new Exception
            (
              String.Format("Попытка выполнить валидацию неизвестного файла")
            );
        }

        if (!System.IO.File.Exists(filename))
        {
          throw new Exception
            (
              String.Format("Попытка выполнить валидацию несуществущего файла ({0})", filename)
            );
        }

        // Unlike the overload with paths, this one assumes the set is not null, since Count is
        // read directly.
        if (xmlSchemaSet.Count == 0)
        {
          throw new Exception
            (
              String.Format("Попытка выполнить валидацию файла ({0}) неизвестной XSD-схемой", filename)
            );
        }

        settings.CloseInput = true;
        settings.ValidationType = ValidationType.Schema;
        settings.Schemas = xmlSchemaSet;
        settings.ValidationEventHandler +=
          new System.Xml.Schema.ValidationEventHandler
          (
            (object o, System.Xml.Schema.ValidationEventArgs e) =>
            {
              xsdErrors.Add
                (
                  "Строка " + e.Exception.LineNumber + ", позиция " + e.Exception.LinePosition + ": " + e.Message
                );
            }
          );

        reader = XmlReader.Create(filename, settings);
        // The loop only drives the validating reader to the end; nothing is kept, and errors
        // arrive through the handler attached above.
        while (reader.Read())
          ;

      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        if (reader != null)
        {
          reader.Close();
        }
      }
      return xsdErrors;
    }


    /// <summary>
    /// Выполняет проверку файла на соответствие корневого XML-элемента пространству имен XSD-схемы (targetNamespace).
    /// </summary>    
    /// <param name="filename">полный путь к файлу</param>
    /// <param name="xsdfilenames">список путей к XSD-схемам</param>
    /// <returns>список ошибок соответствия схемам XSD</returns>
    public static List<string> CheckXsdTargetNSEqualToRootNS(string filename, List<string> xsdfilenames)
    {
      return CheckXsdTargetNSEqualToRootNS(filename, LoadSchemasFromFiles(xsdfilenames));
    }
    /// <summary>
    /// Выполняет проверку файла на соответствие корневого XML-элемента пространству имен XSD-схемы (targetNamespace).
    /// </summary>    
    /// <param name="filename">полный путь к файлу</param>
    /// <param name="xmlSchemaSet">набор XSD-схем</param>
    /// <returns>список ошибок пространства имен корневого элемента XML</returns>
    public static List<string> CheckXsdTargetNSEqualToRootNS(string filename, XmlSchemaSet xmlSchemaSet)
    {
      List<string> errors = new List<string>();
      XmlReader reader = null;
      XmlReaderSettings settings = new XmlReaderSettings();
      XmlSchema schema = null;
      try
      {
        if (String.IsNullOrEmpty(filename))
        {
          throw new Exception
            (
              String.Format("Попытка проверить на соответствие пространства имен корневого элемента в неизвестном файле")
            );
        }

        if (!System.IO.File.Exists(filename))
        {
          throw new Exception
            (
              String.Format(
                "Попытка проверить на соответствие пространства имен корневого элемента несуществущего файла ({0})", filename)
            );
        }

        if (xmlSchemaSet != null && xmlSchemaSet.Count > 0)
        {
          foreach (XmlSchema sch in xmlSchemaSet.Schemas())
          {
            schema = sch;
            break;
          }

          settings.CloseInput = true;

          reader = XmlReader.Create(filename, settings);
          // MoveToContent skips the XML declaration, comments and whitespace, so the reader stops
          // on the root element, or on some other node if the file has no root.
          if (reader.MoveToContent() == XmlNodeType.Element)
          {
            if (!xmlSchemaSet.Contains(reader.NamespaceURI))
            {
              throw new Exception(
                String.Format("В файле ({0}) пространство имен ({1}) корневого элемента ({2}) не соответствует целевому пространству имен ({3})",
                filename,
                reader.NamespaceURI,
                reader.Name,
                schema.TargetNamespace
              )
            );
            }
          }
          else
          {
            throw new Exception(
              String.Format(
                "Попытка проверить на соответствие пространства имен несуществующего корневого элемента файла ({0})", filename)
            );
          }
        }
        else
        {
          throw new Exception(
            String.Format(
              "Попытка проверить на соответствие пространства имен корневого элемента файла ({0}) целевому пространству имен XSD-схемы без XSD-схемы", filename)
          );
        }
      }
      catch (Exception ex)
      {
        // Every failure in this method, including a missing file or an empty schema set, comes
        // back as one message in the list instead of an exception.
        errors.Add(ex.Message);
      }
      finally
      {
        if (reader != null)
        {
          reader.Close();
        }
      }
      return errors;
    }


    /// <summary>
    /// Загрузка xml-схем в набор
    /// </summary>
    /// <param name="schemas">список путей к XSD-схемам</param>
    /// <returns>набор XSD-схем</returns>
    public static XmlSchemaSet LoadSchemasFromFiles(List<string> schemas)
    {
      XmlSchemaSet xsdSchemaSet = new XmlSchemaSet();
      
      foreach (string s in schemas)
      {
        // A null namespace makes the set take the target namespace from the schema file itself;
        // schemas that conflict or can't be read throw from here.
        xsdSchemaSet.Add(null, s);
      }

      return xsdSchemaSet;
    }


    #endregion // STATIC




    #region Сработки событий

    /// <summary>
    /// Вызов события OnLoad.
    /// </summary>
    protected virtual void OnLoad()
    {
    }

    #endregion
  }
}
