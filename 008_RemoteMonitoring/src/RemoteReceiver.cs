/*
 * Subscribes to the signal and alarm exchanges that one monitor publishes and passes each decoded
 * image to the DataArrived or AlarmsArrived callback. The constructor does all the work: it
 * connects, then for each exchange uses its own channel, declares a server-named queue, binds it
 * and starts an auto-acknowledging consumer. Messages are delivered on RabbitMQ's consumer
 * threads, so the callbacks run off the caller's thread. Stop closes the signal channel and the
 * connection.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace RemoteMonitoring
{
    public class RemoteReceiver
    {
        IModel _channel;
        IModel _alarmChannel;
        IConnection _connection;
        SignalImageSerializer _serializer;
        AlarmImageSerializer _alarmImageSerializer;

        public Action<SignalImage> DataArrived { get; set; }

        public Action<AlarmImage> AlarmsArrived { get; set; }

        public RemoteReceiver(string server, string channel)
        {
            _serializer = new SignalImageSerializer();
            _alarmImageSerializer = new AlarmImageSerializer();
            RabbitMqService service = new RabbitMqService();
            _connection = service.GetRabbitMqConnection(server);
            _alarmChannel = _connection.CreateModel();
            CreateSignalsQueue(_connection, channel);
            CreateAlarmsQueue(_connection,channel);

        }

        private void CreateSignalsQueue(IConnection connection, string channel)
        {
            _channel = _connection.CreateModel();
            // A parameterless declare gives a server-named, exclusive, auto-deleting queue, so
            // each receiver gets its own copy of every message and the queue goes away with the
            // connection.
            var queueOk = _channel.QueueDeclare();

            // Binding fails if the monitor has not yet declared the exchange named by channel.
            _channel.QueueBind(queueOk.QueueName, channel, "");
            var consumer = new EventingBasicConsumer(_channel);
            consumer.Received += (model, ea) =>
            {
                var body = ea.Body;
                var message = Encoding.UTF8.GetString(body.ToArray());
                var image = _serializer.Deserialize(message);
                // Callbacks may be set after construction; while one is null, its messages are
                // dropped.
                DataArrived?.Invoke(image);

            };
            _channel.BasicConsume(queueOk.QueueName,
                true,
                consumer);
        }

        private void CreateAlarmsQueue(IConnection connection, string channel)
        {
            var queueOk = _alarmChannel.QueueDeclare();

            _alarmChannel.QueueBind(queueOk.QueueName, channel+":Alarms", "");
            var consumer = new EventingBasicConsumer(_alarmChannel);
            consumer.Received += (model, ea) =>
            {
                var body = ea.Body;
                var message = Encoding.UTF8.GetString(body.ToArray());
                var image = _alarmImageSerializer.Deserialize(message);
                AlarmsArrived?.Invoke(image);

            };
            _alarmChannel.BasicConsume(queueOk.QueueName,
                true,
                consumer);
        }

        public void Run()
        {
        }

        public void Stop()
        {
            _channel.Close();
            _connection.Close();
        }
    }
}
