// Stand-in for the ImController broker client, whose server can't be had here: only the types
// and members that MessageDispatcher calls. The broker's work is done in-process: a queue-message
// request of the messaging contract is answered, later and on another thread, with what was queued;
// any other request gets no result.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Lenovo.Modern.ImController.ImClient.Models;

namespace Lenovo.Modern.CoreTypes.Contracts.Messaging.v2
{
    public class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();
        public string ContractName { get; } = "Messaging";
        public string CommandNameQueueMessageAction { get; } = "Queue-Message";
    }
}

namespace Lenovo.Modern.CoreTypes.Contracts.Messaging.v2.Commands
{
    public class Substitution
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class MessageQueueRequest
    {
        public string Id { get; set; }
        public string AssociatedApp { get; set; }
        public string FileLocation { get; set; }
        public string RequestingComponent { get; set; }
        public Substitution[] Resources { get; set; }
    }
}

namespace Lenovo.Modern.CoreTypes.Utilities
{
    public static class Serializer
    {
        public static string Serialize<T>(T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}

namespace Lenovo.Modern.Utilities.Services.Logging
{
    public static class Logger
    {
        public static void Log(Exception ex, string message)
        {
            Console.Error.WriteLine(message + " " + ex);
        }
    }
}

namespace Lenovo.Modern.ImController.ImClient.Models
{
    public class ContractCommandRequest
    {
        public string Name { get; set; }
        public string Parameter { get; set; }
        public string RequestType { get; set; }
    }

    public class ContractRequest
    {
        public string Name { get; set; }
        public ContractCommandRequest Command { get; set; }
    }

    public class ContractCommandResponse
    {
        public string Data { get; set; }
    }

    public class ContractResponse
    {
        public ContractCommandResponse Response { get; set; }
    }

    public class BrokerTask
    {
        public ContractResponse ContractResponse { get; set; }
    }

    public class BrokerResponse
    {
        public BrokerTask Task { get; set; }
    }

    public class BrokerRequestResult
    {
        public Guid TaskId { get; set; }
        public Task<BrokerResponse> ResponseRetreivalTask { get; set; }
    }
}

namespace Lenovo.Modern.ImController.ImClient.Services
{
    public class BrokerRequestAgent
    {
        public Task<BrokerRequestResult> MakeRequestAsync(ContractRequest request, IProgress<BrokerResponse> progress, CancellationToken cancelToken)
        {
            return Task.Run(() => Answer(request));
        }

        private BrokerRequestResult Answer(ContractRequest request)
        {
            if (request?.Name != ContractConstants.Get.ContractName || request.Command?.Name != ContractConstants.Get.CommandNameQueueMessageAction)
            {
                return null;
            }

            MessageQueueRequest queued;
            using (StringReader reader = new StringReader(request.Command.Parameter))
            {
                queued = (MessageQueueRequest)new XmlSerializer(typeof(MessageQueueRequest)).Deserialize(reader);
            }

            string data = "queued message " + queued.Id + " for " + queued.AssociatedApp + " from " + queued.RequestingComponent;
            foreach (Substitution resource in queued.Resources)
            {
                data += "; " + resource.Key + "=" + resource.Value;
            }

            BrokerResponse response = new BrokerResponse()
            {
                Task = new BrokerTask() { ContractResponse = new ContractResponse() { Response = new ContractCommandResponse() { Data = data } } }
            };
            return new BrokerRequestResult() { TaskId = Guid.NewGuid(), ResponseRetreivalTask = Task.FromResult(response) };
        }
    }
}
