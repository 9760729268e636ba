// Replacement for the Azure storage client 1.x, which no registry serves: the queue calls are
// handed on to Azure.Storage.Queues. "UseDevelopmentStorage=true" reaches the Azurite emulator.
using System;
using Azure.Storage.Queues;
using Azure.Storage.Queues.Models;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure {
    public class CloudStorageAccount {
        static Action<string, Func<string, bool>> publisher;
        readonly string connectionString;

        CloudStorageAccount(string connectionString) {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// The publisher is kept in a static field that every account lookup shares.
        /// </summary>
        public static void SetConfigurationSettingPublisher(Action<string, Func<string, bool>> configurationSettingPublisher) {
            publisher = configurationSettingPublisher;
        }

        /// <summary>
        /// With no publisher set, this stub throws NullReferenceException, unlike the 1.x client,
        /// which throws InvalidOperationException. If the publisher never calls the setter, the
        /// stub returns null.
        /// </summary>
        public static CloudStorageAccount FromConfigurationSetting(string settingName) {
            CloudStorageAccount account = null;
            publisher(settingName, value => {
                account = new CloudStorageAccount(value);
                return true;
            });
            return account;
        }

        public CloudQueueClient CreateCloudQueueClient() {
            return new CloudQueueClient(new QueueServiceClient(connectionString));
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient {
    public class CloudQueueClient {
        readonly QueueServiceClient client;

        internal CloudQueueClient(QueueServiceClient client) {
            this.client = client;
        }

        public CloudQueue GetQueueReference(string queueAddress) {
            return new CloudQueue(client.GetQueueClient(queueAddress));
        }
    }

    public class CloudQueue {
        readonly QueueClient client;

        internal CloudQueue(QueueClient client) {
            this.client = client;
        }

        public string Name {
            get { return client.Name; }
        }

        public bool CreateIfNotExist() {
            return client.CreateIfNotExists() != null;
        }

        /// <summary>Returns null when the queue is empty.</summary>
        public CloudQueueMessage GetMessage() {
            QueueMessage[] messages = client.ReceiveMessages(1).Value;
            return messages.Length == 0 ? null : new CloudQueueMessage(messages[0]);
        }

        public void DeleteMessage(CloudQueueMessage message) {
            client.DeleteMessage(message.Message.MessageId, message.Message.PopReceipt);
        }
    }

    public class CloudQueueMessage {
        internal readonly QueueMessage Message;

        internal CloudQueueMessage(QueueMessage message) {
            Message = message;
        }

        /// <summary>
        /// This stub returns the raw body text without Base64 decoding. The 1.x client decodes
        /// Base64-encoded messages by default.
        /// </summary>
        public string AsString {
            get { return Message.Body.ToString(); }
        }
    }
}
