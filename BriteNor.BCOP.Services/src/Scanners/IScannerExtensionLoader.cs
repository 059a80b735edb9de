
/*
 * Declares a source of indexed scanner extensions, returned as an array.
 */
namespace BriteNor.BCOP.Services.Scanners;

public interface IScannerExtensionLoader
{
    IndexedScannerExtension[] GetScannerExtensions();
}
