/*
 * Shows the outcome of a scan either as a thin status line or as a large card, and rebuilds that
 * display from three dependency properties: State, Message and Card. A change to any of them goes
 * through OnChanged, which gathers changes made in the same dispatcher turn into one queued
 * Update, so setting all three together redraws once with the final values. Update hides the
 * panel, picks a layout, fills colours from resource brushes by key, and replays a fade-in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BoxFlow.App.ViewModels;

namespace BoxFlow.App.Views;

/// <summary>
/// Панель результата сканирования. Две компоновки: тонкая строка (полоска-статус, иконка
/// и текст сообщения или ошибки) и крупная карточка (фото или иконка, заголовок, детали,
/// примечание и плашка счётчика).
/// </summary>
public partial class ScanResultPanel : UserControl
{
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(ScanState), typeof(ScanResultPanel),
            new PropertyMetadata(ScanState.None, OnChanged));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(ScanResultPanel),
            new PropertyMetadata("", OnChanged));

    public static readonly DependencyProperty CardProperty =
        DependencyProperty.Register(nameof(Card), typeof(ScanCard), typeof(ScanResultPanel),
            new PropertyMetadata(null, OnChanged));

    public ScanResultPanel()
    {
        InitializeComponent();
    }

    /// <summary>Состояние результата; при None панель скрыта.</summary>
    public ScanState State
    {
        get => (ScanState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    /// <summary>Текст сообщения; при ошибке показывается строкой.</summary>
    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    /// <summary>Карточка результата; при ней (кроме ошибки) показывается крупная компоновка.</summary>
    public ScanCard? Card
    {
        get => (ScanCard)GetValue(CardProperty);
        set => SetValue(CardProperty, value);
    }

    private bool _updateQueued;

    /// <summary>
    /// The first change sets the flag and queues Update, and later changes return early until it
    /// runs. The flag is cleared before Update, so a change made during or after the redraw queues
    /// a new one.
    /// </summary>
    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var panel = (ScanResultPanel)d;
        if (panel._updateQueued) return;
        panel._updateQueued = true;
        panel.Dispatcher.BeginInvoke(new Action(() =>
        {
            panel._updateQueued = false;
            panel.Update();
        }));
    }

    /// <summary>
    /// FindResource throws if the key is missing, so every brush key used below must exist in the
    /// resources.
    /// </summary>
    private Brush Res(string key) => (Brush)FindResource(key);

    private void Update()
    {
        var message = Message ?? "";
        var card = Card;
        // For example, State Success with an empty or null message and no card collapses the
        // panel, just as None does.
        if (State == ScanState.None || (message.Length == 0 && card == null))
        {
            Root.Visibility = Visibility.Collapsed;
            return;
        }

        Root.Visibility = Visibility.Visible;
        var error = State == ScanState.Error;
        // An error always uses the line layout, even when a card is set.
        var big = error ? null : card;

        if (big == null)
        {
            Big.Visibility = Visibility.Collapsed;
            Line.Visibility = Visibility.Visible;

            Line.Background = Res(error ? "ErrorSoftBrush" : "SuccessSoftBrush");
            Line.BorderBrush = Res(error ? "ErrorBorderBrush" : "SuccessBorderBrush");
            LineStripe.Background = Res(error ? "ErrorBrush" : "SuccessBrush");
            LineIcon.Data = Icons.Get(error ? "CircleX" : "CircleCheck");
            // The icon reuses the stripe brush, so both always share the same error or success
            // colour.
            LineIcon.Foreground = LineStripe.Background;
            LineText.Text = message;
            LineText.Foreground = Res(error ? "ErrorBrush" : "SuccessBrush");
            // Error text is larger than success text: 17 against 15.
            LineText.FontSize = error ? 17 : 15;
        }
        else
        {
            Line.Visibility = Visibility.Collapsed;
            Big.Visibility = Visibility.Visible;

            // Размещение — акцентный цвет, остальное — цвет успеха
            var accent = Res(big.IsPlace ? "AccentBrush" : "SuccessBrush");
            Big.Background = Res(big.IsPlace ? "AccentSoftBrush" : "SuccessSoftBrush");
            Big.BorderBrush = Res(big.IsPlace ? "AccentSoftBorderBrush" : "SuccessBorderBrush");
            BigStripe.Background = accent;

            PhotoFrame.Visibility = big.HasPhoto ? Visibility.Visible : Visibility.Collapsed;
            // When there is no photo, the source is set to null so the previous card's image is
            // cleared.
            PhotoImage.Source = big.HasPhoto ? PhotoUrlConverter.Load(big.PhotoUrl, 180) : null;
            BigIconTile.Visibility = big.HasPhoto ? Visibility.Collapsed : Visibility.Visible;
            BigIconTile.Background = accent;
            BigIcon.Data = Icons.Get(big.IsPlace ? "Box" : "Check");

            HeadlineText.Text = big.Headline;
            DetailText.Text = big.Detail ?? "";
            DetailText.Visibility = string.IsNullOrEmpty(big.Detail) ? Visibility.Collapsed : Visibility.Visible;

            // A null Note falls back to the message. An empty Note is kept as it is and hides the
            // note text.
            var note = big.Note ?? message;
            NoteText.Text = note;
            NoteText.Foreground = Res(big.IsPlace ? "AccentTextBrush" : "SuccessBrush");
            NoteText.Visibility = note.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            // Плашка счётчика — только если он есть в карточке
            CounterBlock.Visibility = big.HasCounter ? Visibility.Visible : Visibility.Collapsed;
            CounterText.Text = big.CounterValue ?? "";
            // A value longer than 4 characters gets the smaller font. For example, "12345" gets 26
            // and line height 28, while "1234" gets 38 and line height 40.
            CounterText.FontSize = (big.CounterValue?.Length ?? 0) > 4 ? 26 : 38;
            CounterText.LineHeight = CounterText.FontSize + 2;
            CounterLabelText.Text = big.CounterLabel ?? "";
            DeltaChip.Visibility = string.IsNullOrEmpty(big.Delta) ? Visibility.Collapsed : Visibility.Visible;
            DeltaChip.Background = accent;
            DeltaText.Text = big.Delta ?? "";
        }

        // Every redraw replays the fade from 0.35 to full opacity: 320 ms for an error, 180 ms
        // otherwise.
        Root.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(error ? 320 : 180)));
    }
}
