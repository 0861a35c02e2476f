namespace BoxFlow.App.Services;

/// <summary>Тема интерфейса; имя значения — часть имени словаря палитры (Palette.{Тема}.xaml).</summary>
public enum AppTheme { Light, Dark }
