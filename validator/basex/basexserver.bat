#!/bin/sh
# Запуск и остановка сервера BaseX (пакет Debian basex) для модуля проверки. На этой платформе -
# сценарий оболочки под тем именем, которое запускает validator.exe:
#   basexserver.bat start "<ПутьКJava>" "<ПараметрыJava>"  - запускает сервер в фоне и возвращается
#   basexserver.bat stop "<ПутьКJava>" "<ПараметрыJava>"   - останавливает сервер
jar=/usr/share/java/basex.jar
case "$1" in
    start)
        exec "$2" $3 -cp "$jar" org.basex.BaseXServer -S
        ;;
    stop)
        exec "$2" $3 -cp "$jar" org.basex.BaseXServer stop
        ;;
    *)
        echo "Использование: $0 start|stop <java> <параметры java>" >&2
        exit 1
        ;;
esac
