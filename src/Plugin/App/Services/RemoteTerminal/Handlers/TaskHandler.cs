/*
 * Shows remote "notification" tasks as messages on the terminal. NotificationTaskPayload is the
 * JSON shape of the task payload. TaskHandler subscribes through the terminal service when it is
 * constructed and maps each payload's type to an operation-service message call. It then reports
 * the task back to the remote service as succeeded or failed, so the sender learns the outcome.
 */
using System;
using Newtonsoft.Json;
using Plugin.App.Services.RemoteTerminal.Models;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services.RemoteTerminal
{
    public class NotificationTaskPayload
    {
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
    }

    [Precreation]
    public class TaskHandler : IEventsHandler
    {
        private readonly ITerminalService _terminalService;
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;

        public TaskHandler(ITerminalService terminalService, IOperationService operationService, ILogger logger)
        {
            _terminalService = terminalService;
            _operationService = operationService;
            _logger = logger;

            // This subscription is the handler's only wiring. Tasks whose method is not exactly
            // "notification" never reach OnNotification.
            _terminalService.OnTaskCreated<NotificationTaskPayload>("notification", OnNotification);
        }

        private void OnNotification(TerminalTask<NotificationTaskPayload> task)
        {
            try
            {
                var message = task.Payload.Message;
                // Matching is exact and case-sensitive, so "error" or "ERROR" falls through to the
                // default branch.
                switch (task.Payload.Type)
                {
                    case "Error":
                        _operationService.AddErrorMessage(message);
                        break;
                    case "Warning":
                        _operationService.AddWarningMessage(message);
                        break;
                    case "Notification":
                        _operationService.AddNotificationMessage(message);
                        break;
                    default:
                        // The throw is caught below, so an unknown type is reported as a Failed
                        // task with this exception as its result.
                        throw new ArgumentException($"The parameter has an invalid value:'{task.Payload.Type}'", "type");
                }

                // Success is reported only after the message call returned, with an empty object
                // as the result.
                _terminalService.TaskCompleteAsync<object>(task.Id, TerminalTaskStatus.Success, new object());
            }
            catch (Exception e)
            {
                // Logs the error, then sends it as the failed result, whether it came from a
                // message call or from the unknown-type throw.
                _logger.Error(e, e.ToString());
                _terminalService.TaskCompleteAsync<Exception>(task.Id, TerminalTaskStatus.Failed, e);
            }
        }

        public void Dispose()
        {
        }
    }
}
