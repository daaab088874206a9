using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Text;

namespace SyncOCI.Core
{
    /// <summary>
    /// Holds the one broker connection: a publish channel for each outgoing queue and a read
    /// channel with its consumer for the SyncOCI queue.
    /// </summary>
    internal class RabbitManager
    {
        private readonly ConfigManager cm;
        private readonly IConnection connection;

        public IModel publishChannelIntegration;
        public IModel publishChannelSyncProxy;
        public IModel publishChannelLogPuller;
        public IModel readChannelSyncOCI;
        public EventingBasicConsumer consumerSyncOCI;

        public RabbitManager(ConfigManager cm)
        {
            this.cm = cm;
            try
            {
                ConnectionFactory factory = new ConnectionFactory()
                {
                    HostName = cm.MQ_HOSTNAME,
                    Port = int.Parse(cm.MQ_PORT),
                    VirtualHost = cm.MQ_VIRTUALHOST,
                    UserName = cm.MQ_USERNAME,
                    Password = cm.MQ_PASSWORD
                };
                connection = factory.CreateConnection();

                publishChannelIntegration = OpenChannel(cm.MQ_INTEGRATION_QUEUE_NAME, cm.MQ_INTEGRATION_ROUTING_KEY);
                publishChannelSyncProxy = OpenChannel(cm.MQ_SYNCPROXY_QUEUE_NAME, cm.MQ_SYNCPROXY_ROUTING_KEY);
                publishChannelLogPuller = OpenChannel(cm.MQ_LOGPULLER_QUEUE_NAME, cm.MQ_LOGPULLER_ROUTING_KEY);
                readChannelSyncOCI = OpenChannel(cm.MQ_SYNCOCI_QUEUE_NAME, cm.MQ_SYNCOCI_ROUTING_KEY);
                consumerSyncOCI = new EventingBasicConsumer(readChannelSyncOCI);
                cm.logger.Log("INFO", "RabbitManager connected to " + cm.MQ_HOSTNAME + ":" + cm.MQ_PORT);
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "Exception-RabbitManager: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                throw;
            }
        }

        /// <summary>
        /// Opens a channel and declares the direct exchange and a durable queue bound to it by the
        /// routing key.
        /// </summary>
        private IModel OpenChannel(string queueName, string routingKey)
        {
            IModel channel = connection.CreateModel();
            channel.ExchangeDeclare(cm.MQ_EXCHANGE_NAME, ExchangeType.Direct, true, false, null);
            channel.QueueDeclare(queueName, true, false, false, null);
            channel.QueueBind(queueName, cm.MQ_EXCHANGE_NAME, routingKey, null);
            return channel;
        }

        public void Publish(string message, string routingKey, IModel channel)
        {
            byte[] body = Encoding.UTF8.GetBytes(message);
            channel.BasicPublish(cm.MQ_EXCHANGE_NAME, routingKey, null, body);
            cm.logger.Log("DEBUG", "RabbitManager published to " + routingKey);
        }

        public void CloseRabbitConnection()
        {
            connection.Close();
            cm.logger.Log("INFO", "RabbitManager connection closed");
        }
    }
}
