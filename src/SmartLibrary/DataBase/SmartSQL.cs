namespace SmartLibrary.DataBase
{
    public interface ISmartSQL : IDisposable
    {
        object SelectJson(string query);
    }

    public class SmartSQL : ISmartSQL
    {
        public SmartSQL(string connectionString) => throw new NotImplementedException();

        public object SelectJson(string query) => throw new NotImplementedException();

        public void Dispose() { }
    }
}
