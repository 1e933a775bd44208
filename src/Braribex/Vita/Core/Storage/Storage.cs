// Files import this namespace (Store/DownloadManager.2.2.cs, DownloadManager.3.cs) but use
// nothing from it.
namespace Braribex.Vita.Core.Storage
{
}
