namespace SmartLibrary.Stream
{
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

    public class KnStream : IKnStream
    {
        public string SelectFolder(Folders folder, string subFolder) => throw new NotImplementedException();
        public string SelectFolder(string rootPath, string subFolder) => throw new NotImplementedException();
        public void WriteTextDoc(string path, object content, bool overwrite) => throw new NotImplementedException();
    }
}
