/*
 * Sends a toast text as a queued message through the broker client. The caller's version selects
 * one of two message id and associated-app pairs. GenerateMessage wraps the text as a substitution
 * for the %PowerToastMessage% placeholder in a serialized MessageQueueRequest.
 * DispatchMessageAsync sends it with a 20-second cancellation and logs failures instead of
 * throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Lenovo.Modern.ImController.ImClient.Services;
using Lenovo.Modern.ImController.ImClient.Models;
using Lenovo.Modern.Utilities.Services.Logging;
using Lenovo.Modern.CoreTypes.Utilities;

namespace MessageToast
{
    public class MessageDispatcher : IMessageDispatcher
    {
        /// <summary>
        /// Each message id is paired with the associated app on the following line: the first pair
        /// for VANTAGE, the LE pair for everything else.
        /// </summary>
        private readonly string _ToastMessageId = "1A1B16B1-39E4-34FE-3756-EBDA00436345";
        private readonly string _associatedApp = "E046963F.LenovoCompanion_k1h2ywk1493x8";
        private readonly string _ToastMessageIdLE = "1C1D2E2C-8364-DA4E-A4B6-00BDECAD6345";
        private readonly string _associatedAppLE = "E046963F.LenovoSettingsforEnterprise_k1h2ywk1493x8";
        private readonly string _requestingComponent = "LenovoThinkPowerPlugin";
        private readonly string _messageVariable = "%PowerToastMessage%";

        enum AppVersion
        {
            VANTAGE = 0,
            ENTERPRISE = 1
        }
        /// <summary>
        /// Only version 0 takes the VANTAGE pair; 1 and any other value use the LE pair.
        /// </summary>
        public async Task SendToastMessageAsync(string messageBody, int version)
        {
            if (version == (int)AppVersion.VANTAGE)
            {
                ContractRequest request = GenerateMessage(_ToastMessageId, _associatedApp, messageBody);
                await DispatchMessageAsync(request);
            }
            else
            {
                ContractRequest request = GenerateMessage(_ToastMessageIdLE, _associatedAppLE, messageBody);
                await DispatchMessageAsync(request);
            }
        }

        /// <summary>
        /// The request is serialized into the command's Parameter string; FileLocation and
        /// RequestType are left empty.
        /// </summary>
        private ContractRequest GenerateMessage(string messageId,string assoc_app,string messageBody)
        {
            string parameter = string.Empty;

            MessageQueueRequest queueData = new MessageQueueRequest();
            queueData.Id = messageId;
            queueData.AssociatedApp = assoc_app;
            queueData.FileLocation = string.Empty;
            queueData.RequestingComponent = _requestingComponent;
            queueData.Resources = new Substitution[]
            {
                    new Substitution()
                    {
                        Key = _messageVariable,
                        Value = messageBody
                    }
            };

            parameter = Serializer.Serialize<MessageQueueRequest>(queueData);
                
            return new ContractRequest()
            {
                Name = ContractConstants.Get.ContractName,
                Command = new ContractCommandRequest()
                {
                    Name = ContractConstants.Get.CommandNameQueueMessageAction,
                    Parameter = parameter,
                    RequestType = string.Empty,
                }
            };
        }

        private async Task DispatchMessageAsync(ContractRequest request)
        {
            try
            {
                BrokerRequestAgent agent = new BrokerRequestAgent();
                // The token cancels the request after 20 seconds; cancellation and any other
                // exception end in the catch and are logged. A non-empty TaskId means a response
                // is awaited and its data written to the console.
                using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    var result = await agent.MakeRequestAsync(request, null, cancellationTokenSource.Token);
                    if (result != null && result.TaskId != Guid.Empty)
                    {
                        BrokerResponse backResult = await result.ResponseRetreivalTask;
                        if (backResult != null && backResult.Task.ContractResponse != null)
                        {
                            Console.WriteLine("Result: " + backResult.Task.ContractResponse.Response.Data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Failed dispatch message!");
            }
        }
    }
}
