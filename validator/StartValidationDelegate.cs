namespace validator
{
  /// <summary>
  /// Делегат. Сигнализирет о начале выполнения валидации.
  /// </summary>
  public delegate void StartValidationDelegate();
}
