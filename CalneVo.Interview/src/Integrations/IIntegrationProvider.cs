using System.Windows.Input;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;

namespace CalneVo.Interview.Integrations
{
    /// <summary>
    /// Implemented by an integration that plugs into the interview application.
    /// </summary>
    public interface IIntegrationProvider
    {
        IntegrationMode IntegrationMode { get; }
        string Name { get; }
        string DisplayName { get; }
        /// <summary>
        /// The command the UI binds to for launching this integration.
        /// </summary>
        ICommand Command { get; }

        /// <summary>
        /// Sets up the integration for the given UI configuration.
        /// </summary>
        /// <param name="uiConfig">The UIConfiguration being setup for this interview</param>
        void ConfigureUI(UIConfiguration uiConfig);

        /// <summary>
        /// Logs out of the integration.
        /// </summary>
        void Logout();
    }
}
