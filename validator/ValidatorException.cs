using System;

namespace validator
{
  /// <summary>
  /// Исключение, связанное с валидацией.
  /// </summary>
  public class ValidatorException: Exception
  {
    #region Конструкторы

    /// <summary>
    /// Создает новое исключение.
    /// </summary>
    public ValidatorException(): base("Ошибка валидации")
    {
    }

    /// <summary>
    /// Создает новое исключение с указанием сообщения, описывающего причину
    /// исключения.
    /// </summary>
    public ValidatorException(string message): base(message)
    {
    }

    /// <summary>
    /// Создает новое исключение.
    /// </summary>
    public ValidatorException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    #endregion
  }
}
