namespace Prinetix.Interfaces
{
    /// <summary>
    /// A view that the shell hands its data context and the logged-in user.
    /// </summary>
    public interface IBaseView
    {
        void SetDataContext();

        void SetLoggedInUserName(string loginUser);

        void SetAdminPermission(string adminPermission);
    }
}
