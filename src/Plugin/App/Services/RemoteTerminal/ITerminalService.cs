using System;
using System.Threading.Tasks;
using Plugin.App.Services.RemoteTerminal.Models;

namespace Plugin.App.Services.RemoteTerminal
{
    /// <summary>The terminal's link to the remote terminal server: its tasks and config updates.</summary>
    public interface ITerminalService
    {
        void OnConfigUpdated<TConfig>(Action<TConfig> handler) where TConfig : class;

        void OnTaskCreated<TPayload>(string methodName, Action<TerminalTask<TPayload>> handler) where TPayload : class;

        Task TaskCompleteAsync<TResult>(Guid taskId, TerminalTaskStatus terminalTaskStatus, TResult result)
            where TResult : class;
    }
}
