// Files import this namespace (Store/StreamAndZipExtensions.cs, DownloadManager.EssentialsAndEnums.cs) but use
// nothing from it.
namespace Braribex.Vita.Core.Storage
{
}
