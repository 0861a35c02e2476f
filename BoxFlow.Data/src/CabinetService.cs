/*
 * Keeps the list of cabinets in the database and tracks which one is active, both in memory and
 * through the IsActive column. Each token is stored encrypted through the protector, together with
 * a SHA-256 hash that lets the add and replace methods find the same token in another cabinet.
 * InitializeAsync loads the active cabinet and its decrypted token at startup. Add, replace,
 * select and delete keep the in-memory copy in step with the column. Where both events fire,
 * ActiveChanged comes before CabinetsChanged.
 */
using System.Security.Cryptography;
using System.Text;
using BoxFlow.Core;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>
/// Кабинеты приложения: добавить, переименовать, удалить, выбрать активный.
/// Активный кабинет кешируется в памяти — указывая ему токен, интерфейс берёт его отсюда.
/// </summary>
public class CabinetService
{
    private readonly IDbContextFactory<BoxFlowDbContext> _dbFactory;
    private readonly ISecretProtector _protector;

    public CabinetService(IDbContextFactory<BoxFlowDbContext> dbFactory, ISecretProtector protector)
    {
        _dbFactory = dbFactory;
        _protector = protector;
    }

    /// <summary>Активный кабинет и его токен. <c>null</c>, пока кабинет не выбран.</summary>
    public Cabinet? Active { get; private set; }
    /// <summary>
    /// The decrypted token is kept here, so reading it needs neither the database nor the
    /// protector.
    /// </summary>
    public string? ActiveToken { get; private set; }

    /// <summary>Активный кабинет сменился.</summary>
    public event EventHandler? ActiveChanged;
    /// <summary>Список кабинетов изменился — добавили, удалили или переименовали.</summary>
    public event EventHandler? CabinetsChanged;

    /// <summary>Токен кабинета по <see cref="Cabinet.Id"/>.</summary>
    public string? GetToken(int cabinetId)
    {
        using var db = _dbFactory.CreateDbContext();
        var encrypted = db.Cabinets.Where(c => c.Id == cabinetId)
            .Select(c => c.TokenEncrypted)
            .FirstOrDefault();
        // An unknown id gives null, and so does a null stored value.
        return encrypted == null ? null : _protector.Unprotect(encrypted);
    }

    /// <summary>Поднимает активный кабинет при запуске.</summary>
    public async Task InitializeAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The cabinet flagged IsActive wins; with none flagged, the lowest Id is used. An empty
        // table leaves Active and ActiveToken null. No event is raised here.
        var cabinet = await db.Cabinets.AsNoTracking().FirstOrDefaultAsync(c => c.IsActive)
                      ?? await db.Cabinets.AsNoTracking().OrderBy(c => c.Id).FirstOrDefaultAsync();
        SetActiveInMemory(cabinet);
    }

    public async Task<List<Cabinet>> ListAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Cabinets.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
    }

    /// <summary>
    /// Добавляет кабинет. Если токен WB читается — срок действия берём из него, ручной ввод не просим.
    /// Первый добавленный кабинет становится активным.
    /// </summary>
    public async Task<Cabinet> AddAsync(string name, string token)
    {
        name = name.Trim();
        token = token.Trim();
        if (name.Length == 0)
            throw new CabinetException("Укажите название кабинета.");
        if (token.Length == 0)
            throw new CabinetException("Вставьте токен.");

        var hash = Hash(token);

        await using var db = await _dbFactory.CreateDbContextAsync();

        // All names are loaded and compared in memory, ignoring case under the current culture, so
        // "Shop" and "shop" clash.
        if ((await db.Cabinets.Select(c => c.Name).ToListAsync())
            .Any(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase)))
            throw new CabinetException($"Кабинет «{name}» уже есть. Выберите другое название.");

        // The hash of the trimmed token matches an identical token saved earlier without
        // decrypting every stored one.
        var duplicate = await db.Cabinets.Where(c => c.TokenHash == hash).Select(c => c.Name).FirstOrDefaultAsync();
        if (duplicate != null)
            throw new CabinetException($"Этот токен уже сохранён в кабинете «{duplicate}».");

        // This is checked before the insert, so only a cabinet added to an empty table becomes
        // active.
        var isFirst = !await db.Cabinets.AnyAsync();
        var cabinet = new Cabinet
        {
            Name = name,
            TokenEncrypted = _protector.Protect(token),
            TokenHash = hash,
            TokenExpiresAt = WbToken.GetExpiry(token),
            CreatedAt = DateTime.Now,
            IsActive = isFirst,
        };
        db.Cabinets.Add(cabinet);
        await db.SaveChangesAsync();

        if (isFirst)
        {
            // This runs after saving, so the in-memory copy is the saved entity.
            SetActiveInMemory(cabinet);
            ActiveChanged?.Invoke(this, EventArgs.Empty);
        }
        CabinetsChanged?.Invoke(this, EventArgs.Empty);
        return cabinet;
    }

    /// <summary>Переименование. Токен не трогаем.</summary>
    public async Task RenameAsync(int cabinetId, string newName)
    {
        newName = newName.Trim();
        if (newName.Length == 0)
            throw new CabinetException("Название не может быть пустым.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var all = await db.Cabinets.ToListAsync();

        var cabinet = all.FirstOrDefault(c => c.Id == cabinetId) ?? throw new CabinetException("Кабинет не найден.");
        // The cabinet's own row is skipped, so a cabinet can be renamed to a different casing of
        // its current name.
        if (all.Any(c => c.Id != cabinetId &&
                         string.Equals(c.Name, newName, StringComparison.CurrentCultureIgnoreCase)))
            throw new CabinetException($"Кабинет «{newName}» уже есть. Выберите другое название.");

        cabinet.Name = newName;
        await db.SaveChangesAsync();

        // Active is not an instance loaded here, so its Name is patched by hand to keep the UI
        // consistent. ActiveChanged is not raised.
        if (Active?.Id == cabinetId)
            Active.Name = newName;
        CabinetsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Токен уже истёк или больше недействителен — указываем новый, кабинет остаётся со своим названием.
    /// </summary>
    public async Task ReplaceTokenAsync(int cabinetId, string token)
    {
        token = token.Trim();
        if (token.Length == 0)
            throw new CabinetException("Вставьте токен.");

        var hash = Hash(token);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var cabinet = await db.Cabinets.FirstOrDefaultAsync(c => c.Id == cabinetId)
                      ?? throw new CabinetException("Кабинет не найден.");

        // This cabinet is excluded, so pasting its current token again passes and just refreshes
        // the hash and expiry.
        var duplicate = await db.Cabinets
            .Where(c => c.TokenHash == hash && c.Id != cabinetId)
            .Select(c => c.Name).FirstOrDefaultAsync();
        if (duplicate != null)
            throw new CabinetException($"Этот токен уже сохранён в кабинете «{duplicate}».");

        cabinet.TokenEncrypted = _protector.Protect(token);
        cabinet.TokenHash = hash;
        cabinet.TokenExpiresAt = WbToken.GetExpiry(token);
        await db.SaveChangesAsync();

        if (Active?.Id == cabinetId)
        {
            // This reloads ActiveToken, so callers switch to the new token at once.
            SetActiveInMemory(cabinet);
            ActiveChanged?.Invoke(this, EventArgs.Empty);
        }
        CabinetsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Выбор активного кабинета.</summary>
    public async Task SetActiveAsync(int cabinetId)
    {
        // Choosing the already active cabinet touches neither the database nor the events.
        if (Active?.Id == cabinetId)
            return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var all = await db.Cabinets.ToListAsync();

        var cabinet = all.FirstOrDefault(c => c.Id == cabinetId) ?? throw new CabinetException("Кабинет не найден.");
        // Every row is rewritten, so at most one cabinet stays flagged as active.
        foreach (var c in all)
            c.IsActive = c.Id == cabinetId;
        await db.SaveChangesAsync();

        SetActiveInMemory(cabinet);
        ActiveChanged?.Invoke(this, EventArgs.Empty);
        CabinetsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Удалить кабинет.</summary>
    public async Task DeleteAsync(int cabinetId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The delete runs straight in the database without loading the row. An unknown id deletes
        // nothing, yet CabinetsChanged still fires.
        await db.Cabinets.Where(c => c.Id == cabinetId).ExecuteDeleteAsync();

        if (Active?.Id == cabinetId)
        {
            // If the active cabinet was deleted, the remaining one with the lowest Id takes over.
            // With none left, Active and ActiveToken become null.
            var first = await db.Cabinets.OrderBy(c => c.Id).FirstOrDefaultAsync();
            if (first != null)
            {
                first.IsActive = true;
                await db.SaveChangesAsync();
            }
            SetActiveInMemory(first);
            ActiveChanged?.Invoke(this, EventArgs.Empty);
        }
        CabinetsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetActiveInMemory(Cabinet? cabinet)
    {
        Active = cabinet;
        ActiveToken = cabinet == null ? null : _protector.Unprotect(cabinet.TokenEncrypted);
    }

    /// <summary>
    /// This gives a 64-character uppercase hex string; equal trimmed tokens always give equal
    /// strings, which is what the duplicate checks compare.
    /// </summary>
    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}

