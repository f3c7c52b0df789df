namespace Dradelor.CloudPAT.Utils.FileLoaders
{
    /// <summary>
    /// Reads a file at path into Data.
    /// </summary>
    public abstract class FileLoader<T> where T : new()
    {
        protected string path;

        protected FileLoader(string path)
        {
            this.path = path;
            Data = new T();
        }

        public T Data { get; protected set; }

        public abstract void Load();
    }
}
