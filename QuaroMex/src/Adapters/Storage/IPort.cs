namespace QuaroMex.Adapters.Storage
{
    public interface IPort
    {
        object Get(string key);
        void Set(string key, object value);
    }
}
