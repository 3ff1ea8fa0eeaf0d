namespace validator
{
  /// <summary>
  /// Тип составной части для формирования имени файла для сохранения протокола
  /// </summary>
  public enum EnumValidateProtocolFilenamePartType
  {
    /// <summary>
    /// строка
    /// </summary>
    String = 0,
    /// <summary>
    /// выражение xpath
    /// </summary>
    XPath = 1,
    /// <summary>
    /// текущая дата
    /// </summary>
    DateTime = 2,
    /// <summary>
    /// глобально уникальный идентификатор (GUID)
    /// </summary>
    GUID = 3
  }
}
