namespace SolsaVan.Services
{
    public interface ITimerAction
    {
        /// <summary>
        /// Name labels the action apart from the work in DoTimerAction.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Expected to run quickly
        /// </summary>
        void DoTimerAction();
    }
}
