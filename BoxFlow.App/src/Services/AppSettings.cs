using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Labels;
using BoxFlow.Data;

namespace BoxFlow.App.Services;

/// <summary>Пользовательские настройки сервиса: JSON рядом с базой (data/settings.json).</summary>
public class AppSettings
{
    /// <summary>
    /// The data directory comes from AppPaths; Save does not create it, so it must already exist.
    /// </summary>
    private static readonly string FilePath = Path.Combine(AppPaths.DataDir, "settings.json");

    /// <summary>Имя принтера Windows для печати наклеек; пусто — диалог выбора.</summary>
    public string? LabelPrinter { get; set; }

    /// <summary>Тема оформления: "Light" или "Dark".</summary>
    public string Theme { get; set; } = "Light";

    /// <summary>Звуки сканирования.</summary>
    public bool ScanSounds { get; set; } = true;

    /// <summary>Поворот наклейки.</summary>
    public bool LabelRotate { get; set; } = true;
    /// <summary>Масштаб интерфейса, доли от 100%.</summary>
    public double UiScale { get; set; } = 1.0;

    /// <summary>ФБО: номера печатных форм, уже напечатанных на этой машине.</summary>
    public List<int> FboLabelsPrinted { get; set; } = new();

    /// <summary>ФБС: запрашивать код маркировки у сканера, если отсканирован только обычный штрихкод.</summary>
    public bool FbsAskKiz { get; set; }

    /// <summary>ФБС: печатать наклейку сразу при каждом новом скане.</summary>
    public bool FbsPrintOnNewScan { get; set; }

    /// <summary>ФБС: соединение с «Честным знаком» по кабинету (ключ — Cabinet.Id).</summary>
    public Dictionary<int, CzConnection> ChestnyZnak { get; set; } = new();

    /// <summary>ФБС: товарные группы маркировки по субъекту.</summary>
    public Dictionary<string, string> CzSubjectGroups { get; set; } = new();

    /// <summary>ФБС: наклейки с кодом маркировки.</summary>
    public bool FbsLabelsWithMarking { get; set; }

    /// <summary>Наклейки с кодом маркировки.</summary>
    public bool LabelsWithMarking { get; set; }

    /// <summary>Разбивка наклеек по категориям.</summary>
    public bool LabelsByCategory { get; set; } = true;
    /// <summary>ФБС: проверка наклейки.</summary>
    public bool FbsVerifySticker { get; set; }

    /// <summary>Напоминание о новинке: момент последнего показа приглашения докупить.</summary>
    public System.DateTime LastUpsellUtc { get; set; }

    /// <summary>Боковое меню свёрнуто до иконок.</summary>
    public bool MenuCollapsed { get; set; }

    /// <summary>
    /// Shipping city and point id are stored separately; nothing here keeps them consistent with
    /// each other.
    /// </summary>
    public string? FbsShippingCity { get; set; }
    public long? FbsShippingPointId { get; set; }

    /// <summary>Тип доставки.</summary>
    public string? FbsShippingType { get; set; }

    /// <summary>Настройки печати наклейки кода маркировки KIZ.</summary>
    public KizLabelOptions KizLabel { get; set; } = new();

    /// <summary>Склад отгрузки FBS по продавцу (номеру аккаунта).</summary>
    public Dictionary<int, long> FbsWarehouse { get; set; } = new();

    // ---- настройки УПД ----

    /// <summary>Грузополучатель: код варианта.</summary>
    public string? UpdReceiver { get; set; }
    /// <summary>Код варианта «свой грузополучатель».</summary>
    public string? UpdCustomReceiverId { get; set; }
    /// <summary>Должность ответственного, подписавшего документ.</summary>
    public string? UpdSignerPosition { get; set; }
    /// <summary>Папка УПД.</summary>
    public string? UpdFolder { get; set; }

    /// <summary>
    /// Properties missing from the file keep their initialiser defaults, so older files load with
    /// new settings at their defaults.
    /// </summary>
    public static AppSettings Load()
    {
        // A missing file, a JSON null, or malformed JSON all yield defaults; read errors such as
        // IOException are not caught and reach the caller.
        try
        {
            // пустой/битый файл (обрезанная запись на диск, ручная правка) — как «файла нет», иначе всё стартовое окно падает
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings()
                : new AppSettings();
        }
        catch (JsonException)
        {
            // Returning defaults means the next Save overwrites the unreadable file.
            return new AppSettings();
        }
    }

    /// <summary>
    /// Overwrites the whole file in one write; IO errors propagate to the caller. Indented for
    /// readable manual edits.
    /// </summary>
    public void Save() =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
