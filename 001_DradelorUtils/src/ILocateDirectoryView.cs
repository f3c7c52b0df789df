/*
 * LocateDirectory runs the lookup, and Directory then reports its result.
 */
namespace Dradelor.Utils
{
    public interface ILocateDirectoryView
    {
        string Directory { get; }
        void LocateDirectory();
    }
}
