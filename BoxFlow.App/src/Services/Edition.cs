using System.ComponentModel;
using System.Runtime.CompilerServices;
using BoxFlow.Core.Licensing;

namespace BoxFlow.App.Services;

/// <summary>
/// Текущая редакция программы. В бесплатной видны платные функции, но недоступны.
/// </summary>
public static class Edition
{
    private static bool _isFree;

    /// <summary>Бесплатная редакция: платные функции видны, но заперты.</summary>
    public static bool IsFree
    {
        get => _isFree;
        set
        {
            // Skipping equal values avoids raising StaticPropertyChanged when nothing changed.
            if (_isFree == value) return;
            _isFree = value;
            // WPF bindings to a static property listen to this event by the name
            // StaticPropertyChanged; renaming it breaks them.
            StaticPropertyChanged?.Invoke(null, new(nameof(IsFree)));
        }
    }

    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

    /// <summary>Не чаще раза в сутки — всплывающая плашка не должна надоедать.</summary>
    private static readonly TimeSpan OfferEvery = TimeSpan.FromHours(24);

    /// <summary>
    /// Ненавязчивое предложение после полезного действия пользователя в бесплатной
    /// редакции с переходом в нужный раздел.
    /// </summary>
    public static void OfferAfterSuccess(string text, string section)
    {
        if (!IsFree) return;
        var s = AppSettings.Load();
        // With LastUpsellUtc defaulting to the minimum date, the first offer always shows; after
        // that one offer per 24 hours.
        if (DateTime.UtcNow - s.LastUpsellUtc < OfferEvery) return;
        // The timestamp is saved before the toast is shown, so a failed toast still counts as
        // today's offer.
        s.LastUpsellUtc = DateTime.UtcNow;
        s.Save();

        Toasts.Show(text, ToastKind.Info, "Посмотреть", () => AppNav.Go(section), seconds: 10);
    }
}
