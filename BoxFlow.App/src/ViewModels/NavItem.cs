using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.ViewModels;

public partial class NavItem(string Title, string Description, object Content, string IconName = "", string Group = "", bool HideHeader = false) : ObservableObject
{
    public string Title { get; } = Title;
    public string Description { get; } = Description;
    public object Content { get; } = Content;
    public string IconName { get; } = IconName;
    public string Group { get; } = Group;
    public bool HideHeader { get; } = HideHeader;
    /// <summary>Кнопки шапки страницы; показываются и над экранами внутри (напр. номенклатура над источниками).</summary>
    public object? HeaderActions { get; init; }
    /// <summary>
    /// This is set once by MainViewModel after construction. It is not observable, so it must be
    /// set before the item is bound.
    /// </summary>
    public string Shortcut { get; set; } = "";
    /// <summary>
    /// For example, "Склад  ·  Ctrl+3". With no shortcut, only the title is used.
    /// </summary>
    public string Hint => Shortcut.Length > 0 ? $"{Title}  ·  {Shortcut}" : Title;
    public Geometry IconData => Icons.Get(IconName);

    /// <summary>Пункты, которые входят только в полную версию. Открывается, но помечен.</summary>
    public string[]? Paid { get; init; }
    /// <summary>
    /// Any non-null array counts as paid, including an empty one.
    /// </summary>
    public bool IsPaid => Paid is not null;
    [ObservableProperty] private bool _isLocked;

    /// <summary>Значок-счётчик на пункте меню; показывается только когда есть что сказать.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBadge))] private string _badge = "";
    /// <summary>
    /// An empty string hides the badge.
    /// </summary>
    public bool HasBadge => Badge.Length > 0;
}
