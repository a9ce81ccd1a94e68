namespace QuaroMex.Adapters.UserManagement
{
    public interface IPort
    {
        void ChangePassword(string username, string password);
    }
}
