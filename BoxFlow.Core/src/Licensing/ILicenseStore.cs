/*
 * Load may return null, in which case no stored license is available; Save takes a StoredLicense
 * to keep.
 */
namespace BoxFlow.Core.Licensing;

public interface ILicenseStore
{
    StoredLicense? Load();
    void Save(StoredLicense stored);
}
