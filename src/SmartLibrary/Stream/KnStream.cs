using SmartLibrary.Extensions;

namespace SmartLibrary.Stream
{
    /// <summary>
    /// Folders callers name, under the app's base folder.
    /// </summary>
    public enum Folders
    {
        JSON
    }

    public interface IKnStream
    {
        string SelectFolder(Folders folder, string subFolder);
        string SelectFolder(string rootPath, string subFolder);
        void WriteTextDoc(string path, object content, bool overwrite);
    }

    /// <summary>
    /// Klasör seçer (yoksa oluşturur) ve metin belgesi yazar.
    /// </summary>
    public class KnStream : IKnStream
    {
        public string SelectFolder(Folders folder, string subFolder) => SelectFolder(Path.Combine(AppContext.BaseDirectory, folder.ToString()), subFolder);

        public string SelectFolder(string rootPath, string subFolder) => Directory.CreateDirectory(Path.Combine(rootPath, subFolder)).FullName;

        /// <summary>
        /// Writes text as it is and other values as JSON; without overwrite the value is appended.
        /// </summary>
        public void WriteTextDoc(string path, object content, bool overwrite)
        {
            using StreamWriter writer = new(path, !overwrite);
            writer.Write(content.ToJson());
        }
    }
}
