/*
 * Wraps one IntroduceDraft as an editable grid row: the constructor seeds the form fields from the
 * draft, and Apply validates them and writes them back. The generated observable properties notify
 * the view on each edit, and a change of PermitKind also notifies HasPermit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.Views;

/// <summary>Строка таблицы ввода в оборот; поля формы уведомляют об изменениях.</summary>
public partial class IntroduceRow : ObservableObject
{
    [ObservableProperty] private bool _include;
    [ObservableProperty] private string _tnVed;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPermit))] private string _permitKind;
    [ObservableProperty] private string _permitNumber;
    [ObservableProperty] private string _permitDate;

    public IntroduceRow(IntroduceDraft draft)
    {
        Draft = draft;
        // A row is preset for inclusion only when it has codes to introduce and no reported
        // problems.
        _include = draft.Codes.Count > 0 && draft.Problems.Count == 0;
        _tnVed = draft.TnVed ?? "";
        // The API permit type becomes a display label: any type other than the certificate one
        // shows as a declaration, and a missing permit as «Нет».
        _permitKind = draft.Permit == null ? "Нет"
                     : draft.Permit.Type == "CONFORMITY_CERTIFICATE" ? "Сертификат" : "Декларация";
        _permitNumber = draft.Permit?.Number ?? "";
        // Uses the same dd.MM.yyyy pattern that Apply parses back.
        _permitDate = draft.Permit?.Date.ToString("dd.MM.yyyy") ?? "";
    }

    public static IReadOnlyList<string> PermitKinds { get; } = new[] { "Декларация", "Сертификат", "Нет" };

    public IntroduceDraft Draft { get; }
    public bool CanInclude => Draft.Codes.Count > 0 && Draft.Problems.Count == 0;

    public string Caption => Draft.Caption;
    public string Gtin => Draft.Gtin;
    public string Name => Draft.Name.Length > 0 ? Draft.Name : "наименование в ЧЗ не найдено";
    public string GroupText => CzProductGroup.Find(Draft.ProductGroup)?.Name ?? Draft.ProductGroup;
    public string CountText => $"Кодов к вводу: {Draft.Codes.Count}"
                               + (Draft.NotApplied > 0 ? $" · ЧЗ ещё не отметил нанесение: {Draft.NotApplied}" : "")
                               + (Draft.AlreadyIntroduced > 0 ? $" · уже в обороте: {Draft.AlreadyIntroduced}" : "");
    public string TnVedSource => Draft.TnVedSource.Length > 0 ? Draft.TnVedSource : "не найден — впишите";
    public string PermitSource => Draft.PermitSource.Length > 0 ? Draft.PermitSource : "не найден";
    public string ProblemsText => string.Join(" ", Draft.Problems);
    public bool HasProblems => Draft.Problems.Count > 0;
    public bool HasPermit => PermitKind != "Нет";

    /// <summary>Перекладывает поля формы в draft. Ошибка — текст для пользователя.</summary>
    public string? Apply()
    {
        // The TN VED code is written to the draft before the permit checks, so a later permit
        // error still leaves the new code in the draft.
        var tnVed = IntroduceDocument.NormalizeTnVed(TnVed);
        if (tnVed == null)
            return Caption + ": ТН ВЭД — 10 цифр.";
        Draft.TnVed = tnVed;
        // Choosing «Нет» clears any permit the draft already held.
        if (!HasPermit)
        {
            Draft.Permit = null;
            return null;
        }
        if (PermitNumber.Trim().Length == 0)
            return Caption + ": укажите номер документа соответствия или выберите «Нет».";
        // The date must match the pattern exactly under the invariant culture and not be later
        // than today; a time part or another separator fails.
        if (!DateTime.TryParseExact(PermitDate.Trim(), "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.None, out var date) || date > DateTime.Today)
            return Caption + ": дата документа соответствия — в формате ДД.ММ.ГГГГ, не позже сегодня.";
        // Any label other than «Сертификат» becomes a declaration, mirroring the constructor's
        // mapping.
        Draft.Permit = new CzPermit(PermitKind == "Сертификат" ? "CONFORMITY_CERTIFICATE" : "CONFORMITY_DECLARATION",
                                    PermitNumber.Trim(), date);
        return null;
    }
}
