/*
 * Links this terminal to a remote terminal service over HTTP and RabbitMQ. The constructor starts
 * a background task that does the following in order. It registers the terminal with a PUT to the
 * connect endpoint, sending host attributes, and takes broker settings from the reply. It then
 * declares a queue for this terminal and component and starts consuming it. Each delivery is
 * decoded to text and pushed into one shared subject. OnConfigUpdated and OnTaskCreated attach
 * filters to that subject, and TaskCompleteAsync reports task outcomes back with a separate HTTP
 * PUT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App.Services.RemoteTerminal.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services.RemoteTerminal
{
    public sealed class TerminalService : ITerminalService
    {
        private readonly IGeneralConstantsService _constantsService;
        private readonly IOperationService _operationService;
        private readonly IPluginIntegrationService _integrationService;
        private readonly ILogger _logger;
        /// <summary>
        /// Every subscription shares this one stream of raw message bodies. A plain Subject keeps
        /// no history, so a message pushed before a handler subscribes is never delivered to that
        /// handler.
        /// </summary>
        private readonly Subject<string> _received;
        /// <summary>
        /// The next three fields are assigned only by the background start-up task. They stay null
        /// until the connect call and broker connection succeed, and remain null if either fails.
        /// </summary>
        private IConnection _connection;
        private IModel _channel;
        private EventingBasicConsumer _consumer;

        /// <summary>
        /// Returns before any network work is done, because the connection runs on the thread pool.
        /// Callers can subscribe at once, and their handlers simply receive nothing until consuming
        /// starts.
        /// </summary>
        public TerminalService(IGeneralConstantsService constantsService,
            IOperationService operationService,
            IPluginIntegrationService integrationService,
            ILogger logger,
            IAppCache appCache)
        {
            _constantsService = constantsService;
            _operationService = operationService;
            _integrationService = integrationService;
            _logger = logger;
            _received = new Subject<string>();

            // Registration, deserialization and broker connection all happen inside this one try.
            // A failure at any step is logged and leaves the connection fields null. No code shown
            // here starts another attempt.
            Task.Run(async () =>
            {
                try
                {
                    var terminalId = _operationService.GetHostTerminal().Id;
                    var componentName = _constantsService.ProjectName;
                    // Joins the terminal id and the project name. For example, id
                    // 1b4e28ba-2fa1-11d2-883f-0016d3cca427 with project iiko-sample-system gives
                    // "1b4e28ba-2fa1-11d2-883f-0016d3cca427-iiko-sample-system", so each terminal
                    // and component pair gets its own queue.
                    var queueName = $"{terminalId}-{componentName}";
                    // Must complete before the factory is built, because host, vhost, port and
                    // credentials all come from the connect reply.
                    var connectDto = await ConnectAsync(terminalId, componentName);
                    var rabbitMqConfig = connectDto.RabbitMqConfig;
                    var factory = new ConnectionFactory
                    {
                        HostName = rabbitMqConfig.Host,
                        VirtualHost = rabbitMqConfig.Vhost,
                        Port = rabbitMqConfig.Port,
                        UserName = rabbitMqConfig.User,
                        Password = rabbitMqConfig.Password
                    };
                    _connection = factory.CreateConnection();
                    _channel = _connection.CreateModel();

                    // The positional arguments are durable true, exclusive false, autoDelete true
                    // and no extra arguments. With autoDelete, the broker removes the queue after
                    // its last consumer is gone.
                    _channel.QueueDeclare(queueName, true, false, true, null);

                    _consumer = new EventingBasicConsumer(_channel);
                    // The Received handler is attached before BasicConsume, so no delivery can
                    // arrive without a listener.
                    _consumer.Received += OnReceived;

                    // autoAck is false, so each delivery stays unacknowledged until OnReceived
                    // calls BasicAck on _channel.
                    _channel.BasicConsume(queueName, false, _consumer);
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                }
            });
        }

        /// <summary>
        /// Each call adds its own subscription to the shared stream. Every message is parsed twice.
        /// The first parse reads only the envelope, to keep Method == "update_config". The second
        /// parse uses the typed config payload, and its nested Data.Data is what the handler
        /// receives.
        /// </summary>
        public void OnConfigUpdated<TConfig>(Action<TConfig> handler) where TConfig : class
        {
            _received.AsObservable()
                .Where(text => text.GetObjectFromJson<TerminalMessage>().Method == "update_config")
                .Select(text => text.GetObjectFromJson<TerminalMessage<UpdateConfig<TConfig>>>().Data.Data)
                .Subscribe(handler);
        }

        /// <summary>
        /// Applies two filters in sequence. First the envelope method must be "create_task", then
        /// the task's own Method must equal methodName. TaskHandler, for example, passes
        /// "notification", so it sees only notification tasks.
        /// </summary>
        public void OnTaskCreated<TPayload>(string methodName, Action<TerminalTask<TPayload>> handler)
            where TPayload : class
        {
            _received.AsObservable()
                .Where(text => text.GetObjectFromJson<TerminalMessage>().Method == "create_task")
                .Where(text => text.GetObjectFromJson<TerminalMessage<TerminalTask>>().Data.Method == methodName)
                .Subscribe(async text =>
                {
                    // The id is taken from the untyped task before the typed parse. That way a
                    // payload that does not fit TPayload can still be reported as failed under the
                    // right task id.
                    var id = text.GetObjectFromJson<TerminalMessage<TerminalTask>>().Data.Id;
                    try
                    {
                        var terminalTask = text.GetObjectFromJson<TerminalMessage<TerminalTask<TPayload>>>().Data;
                        // The handler runs synchronously inside this lambda. Any exception it
                        // throws is caught below and turned into a Failed report.
                        handler(terminalTask);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, e.Message);
                        try
                        {
                            // If sending the failure report itself throws, the error is logged in
                            // the inner catch. No exception leaves this async lambda.
                            await TaskCompleteAsync(id, TerminalTaskStatus.Failed, e);
                        }
                        catch (Exception exception)
                        {
                            _logger.Error(exception, exception.Message);
                        }
                    }
                });
        }

        /// <summary>
        /// Wraps status and result in a CompleteTaskBody and sends it as indented JSON in a PUT to
        /// the tasks endpoint for taskId. EnsureSuccessStatusCode throws HttpRequestException on a
        /// non-success status, and the exception reaches the awaiting caller. The result is
        /// serialized as given, so TaskHandler's exception objects travel in the JSON body.
        /// </summary>
        public async Task TaskCompleteAsync<TResult>(Guid taskId, TerminalTaskStatus terminalTaskStatus, TResult result) where TResult : class
        {
            var body = new CompleteTaskBody<TResult>
            {
                Status = terminalTaskStatus,
                Result = result
            };

            // For example, base URL B and task id T give B/api/v1/tasks/T. The base URL comes from
            // the constants service, so it can be changed through the environment.
            var requestUri = $"{_constantsService.RemoteTerminalUrl}/api/v1/tasks/{taskId}";
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Put, requestUri))
            using (var content = new StringContent(body.ToJson(Formatting.Indented), null, "application/json"))
            {
                request.Content = content;
                using (var response = await client.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    var resultJson = await response.Content.ReadAsStringAsync();
                }
            }
        }

        /// <summary>
        /// Builds the key/value list sent with the connect request. Each host section sits in its
        /// own try, so a failing operation-service call costs only that section's keys. Within a
        /// section every value is read before the first Add, so a failure partway through adds none
        /// of that section's keys. Null values are removed at the end, so missing data is left out
        /// rather than sent as null.
        /// </summary>
        private UpdateAttributeBody[] GetUpdateAttributes()
        {
            var attributes = new List<UpdateAttributeBody>();

            #region HOST Agent

            try
            {
                // Converted to text because every attribute value is a string.
                var hostAgentId = _operationService.GetHostAgentId().ToString();

                attributes.Add(new UpdateAttributeBody {Key = "HostAgentId", Value = hostAgentId});
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }

            #endregion

            #region HostDeliverySettings

            try
            {
                var hostDeliverySettings = _operationService.GetHostDeliverySettings();
                // The booleans use their default ToString, so they are sent as "True" or "False".
                var beepOnDeliveriesUpdate = hostDeliverySettings.BeepOnDeliveriesUpdate.ToString();

                var defaultDeliveryDuration = hostDeliverySettings.DefaultDeliveryDuration.ToString();

                var defaultSelfServiceDeliveryDuration = hostDeliverySettings.DefaultSelfServiceDeliveryDuration.ToString();


                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostDeliverySettings.BeepOnDeliveriesUpdate",
                    Value = beepOnDeliveriesUpdate
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostDeliverySettings.DefaultDeliveryDuration",
                    Value = defaultDeliveryDuration
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostDeliverySettings.DefaultSelfServiceDeliveryDuration",
                    Value = defaultSelfServiceDeliveryDuration
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }

            #endregion

            #region HOST Restaurant

            try
            {
                var hostRestaurant = _operationService.GetHostRestaurant();
                // Values read through ?. become null when the source is null and are filtered out
                // at the end. Values read without ?. are converted directly.
                var accountingReasonCode = hostRestaurant.AccountingReasonCode?.ToString();

                var address = hostRestaurant.Address?.ToString();

                var companyName = hostRestaurant.CompanyName?.ToString();

                var crmId = hostRestaurant.CrmId?.ToString();

                var departmentCode = hostRestaurant.DepartmentCode?.ToString();

                var departmentId = hostRestaurant.DepartmentId.ToString();

                var displayRelativeNumberOfModifiers = hostRestaurant.DisplayRelativeNumberOfModifiers.ToString();

                var iikoUid = hostRestaurant.IikoUid?.ToString();

                var isRoundingDownOrderSum = hostRestaurant.IsRoundingDownOrderSum.ToString();

                var isRoundingPricePerUnit = hostRestaurant.IsRoundingPricePerUnit.ToString();

                var legalAddress = hostRestaurant.LegalAddress?.ToString();

                var legalName = hostRestaurant.LegalName?.ToString();

                var name = hostRestaurant.Name?.ToString();

                var registrationNumber = hostRestaurant.RegistrationNumber?.ToString();

                var taxId = hostRestaurant.TaxId?.ToString();

                var usePersonalRoles = hostRestaurant.UsePersonalRoles.ToString();


                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.AccountingReasonCode",
                    Value = accountingReasonCode
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.Address",
                    Value = address
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.CompanyName",
                    Value = companyName
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.CrmId",
                    Value = crmId
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.DepartmentCode",
                    Value = departmentCode
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.DepartmentId",
                    Value = departmentId
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.DisplayRelativeNumberOfModifiers",
                    Value = displayRelativeNumberOfModifiers
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.IikoUid",
                    Value = iikoUid
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.IsRoundingDownOrderSum",
                    Value = isRoundingDownOrderSum
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.IsRoundingPricePerUnit",
                    Value = isRoundingPricePerUnit
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.LegalAddress",
                    Value = legalAddress
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.LegalName",
                    Value = legalName
                });
                attributes.Add(new UpdateAttributeBody {Key = "HostRestaurant.Name", Value = name});
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.RegistrationNumber",
                    Value = registrationNumber
                });
                attributes.Add(new UpdateAttributeBody {Key = "HostRestaurant.TaxId", Value = taxId});
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostRestaurant.UsePersonalRoles",
                    Value = usePersonalRoles
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }

            #endregion

            #region HOST Terminal

            try
            {
                var hostTerminal = _operationService.GetHostTerminal();

                var hostTerminalId = hostTerminal.Id.ToString();

                var hostTerminalName = hostTerminal.Name?.ToString();


                attributes.Add(new UpdateAttributeBody {Key = "HostTerminal.Id", Value = hostTerminalId});
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostTerminal.Name",
                    Value = hostTerminalName
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }

            #endregion

            #region HostTerminalsGroup

            try
            {
                var hostTerminalsGroup = _operationService.GetHostTerminalsGroup();

                var hostTerminalsGroupId = hostTerminalsGroup.Id.ToString();

                var hostTerminalsGroupName = hostTerminalsGroup.Name?.ToString();


                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostTerminalsGroup.Id",
                    Value = hostTerminalsGroupId
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "HostTerminalsGroup.Name",
                    Value = hostTerminalsGroupName
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }

            #endregion

            #region HostTerminalSettings

            try
            {
                var hostTerminalSettings = _operationService.GetHostTerminalSettings();

                var hostTerminalSettingsId = hostTerminalSettings.Id.ToString();

                // Culture or UICulture may be null. The ?. chain turns that into null values, and
                // those keys are dropped instead of throwing.
                var hostTerminalSettingsCultureEnglishName =
                    hostTerminalSettings.Culture?.EnglishName?.ToString();

                var hostTerminalSettingsCultureName =
                    hostTerminalSettings.Culture?.Name?.ToString();

                var hostTerminalSettingsIsMainTerminal =
                    hostTerminalSettings.IsMainTerminal.ToString();

                var hostTerminalSettingsUICultureEnglishName =
                    hostTerminalSettings.UICulture?.EnglishName?.ToString();

                var hostTerminalSettingsUICultureName =
                    hostTerminalSettings.UICulture?.Name?.ToString();


                // Keys in this section start with a lowercase "hostTerminalSettings". The remote
                // side receives them exactly as written here, so renaming a key changes what it
                // sees.
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "hostTerminalSettings.Id",
                    Value = hostTerminalSettingsId
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "hostTerminalSettings.Culture.EnglishName",
                    Value = hostTerminalSettingsCultureEnglishName
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "hostTerminalSettings.Culture.Name",
                    Value = hostTerminalSettingsCultureName
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "hostTerminalSettings.IsMainTerminal",
                    Value = hostTerminalSettingsIsMainTerminal
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "hostTerminalSettings.UICulture.EnglishName",
                    Value = hostTerminalSettingsUICultureEnglishName
                });
                attributes.Add(new UpdateAttributeBody
                {
                    Key = "hostTerminalSettings.UICulture.Name",
                    Value = hostTerminalSettingsUICultureName
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }

            #endregion

            #region FrontInfo

            try
            {
                var version = _integrationService.GetApplicationVersion();

                // The terminal application's version is sent under the fixed key FrontVersion.
                attributes.Add(new UpdateAttributeBody {Key = "FrontVersion", Value = version});
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
            
            try
            {
                var name = _constantsService.ProjectName;
                var version = _constantsService.ReleaseVersion;
                var type = _constantsService.ReleaseType;

                attributes.Add(new UpdateAttributeBody { Key = $"{name}.Version", Value = $"{version}-{type}"});
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }

            #endregion

            // Keeps only items whose Value is not null. Keys are not checked for duplicates.
            return attributes.Where(item => item.Value != null).ToArray();
        }

        /// <summary>
        /// Sends the gathered attributes as indented JSON in a PUT to the connect endpoint for this
        /// terminal and component, then deserializes the reply into ConnectDTO. A non-success
        /// status throws, and the constructor's background task logs that exception.
        /// </summary>
        private async Task<ConnectDTO> ConnectAsync(Guid terminalId, string componentName)
        {
            var connectBody = new ConnectBody {Attributes = GetUpdateAttributes()};


            // For example, terminal id T and component C give
            // {RemoteTerminalUrl}/api/v1/terminals/T/components/C/connect.
            var requestUri = $"{_constantsService.RemoteTerminalUrl}/api/v1/terminals/{terminalId}/components/{componentName}/connect";

            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Put, requestUri))
            using (var content = new StringContent(connectBody.ToJson(Formatting.Indented), null, "application/json"))
            {
                request.Content = content;
                using (var response = await client.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();

                    var resultContent = await response.Content.ReadAsStringAsync();

                    return resultContent.GetObjectFromJson<ConnectDTO>();
                }
            }
        }

        /// <summary>
        /// The inner try catches decoding and subscriber errors, so the delivery is still
        /// acknowledged and does not stay pending on the queue. The outer try catches failures of
        /// BasicAck itself, so no exception escapes into the consumer's Received event.
        /// </summary>
        private void OnReceived(object ch, BasicDeliverEventArgs ea)
        {
            try
            {
                try
                {
                    var content = Encoding.UTF8.GetString(ea.Body.ToArray());
                    _logger.Information("EventingBasicConsumer Received Content: {content}", content);
                    // A Subject's OnNext calls each subscriber in turn on this consumer thread, so
                    // all filters and handler starts happen before the ack below.
                    _received.OnNext(content);
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                }

                // Acknowledges only this delivery, because multiple is false. The ack comes after
                // the subscribers ran, so a message whose handling failed is still removed from
                // the queue.
                _channel.BasicAck(ea.DeliveryTag, false);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }
    }
}
