/*
 * Runs the device side of an init handshake over bus frames. HandleInputMessages decodes each
 * received frame and raises one-shot flags, which the Wait methods poll and clear. The Send
 * methods build outgoing payloads through HandleBytes, picking parameter names suffixed with
 * DoaNumber. InitData supplies the appliance bytes and door id, and its list changes are passed on
 * through ApplianceTypeChangedAction. The constructor creates HandleBytes, so
 * HandleBytes.ConfigurationPath has to be set before an InitSequence is made.
 */
using System;
using System.Collections.Generic;
using Gallanix.Logging;

namespace DBus
{
    public class InitSequence
    {
        private int _doaNumber;
        /// <summary>
        /// Each flag is set by HandleInputMessages and cleared by its Wait method, so repeated
        /// messages before a poll count as one.
        /// </summary>
        private bool _isSubscrForDoorStatus;
        private bool _isReceiveDoorStatus;
        private bool _isSubscrForStatus;
        private bool _isSubscrForTrigger;
        private bool _isSubscrForForce;
        private bool _isSubscrForDuration;

        public HandleBytes HandleBytes { get; set; }
        public InitData InitData { get; set; }

        public Action<List<string>> ApplianceTypeChangedAction { get; set; }

        /// <summary>
        /// Forwarded to InitData so that DoorId and the appliance list follow it; an InitData
        /// assigned later does not get the current value until this is set again.
        /// </summary>
        public int DoaNumber
        {
            private get => _doaNumber;
            set
            {
                _doaNumber = value;
                if (InitData != null)
                {
                    InitData.DoaNumber = _doaNumber;
                }
            }
        }

        /// <summary>
        /// Throws NullReferenceException while InitData is null.
        /// </summary>
        public string ApplianceType
        {
            get => InitData.ApplianceType;
            set => InitData.ApplianceType = value;
        }

        public int Param { get; set; }

        private readonly ILogger _logger = Logger<InitSequence>.Create();

        public InitSequence()
        {
            HandleBytes = new HandleBytes();
            InitData = new InitData();
            // The lambda reads ApplianceTypeChangedAction when it fires, so a handler attached
            // after construction still gets later list changes.
            InitData.ApplianceTypeChangedAction = (List<string> list) => { ForwardApplianceTypes(list); };
        }

        public void ForwardApplianceTypes(List<string> list)
        {
            ApplianceTypeChangedAction?.Invoke(list);
        }

        /// <summary>
        /// Needs at least six bytes. The message identifier is bytes 0 and 1 big-endian, and the
        /// parameter is bytes 4 and 5: frame 01 04 xx xx 29 10 gives 0x104 and 0x2910, which with
        /// DoaNumber 2 sets _isSubscrForStatus.
        /// </summary>
        public bool HandleInputMessages(byte[] receivedBytes)
        {
            var messageIdentifier = receivedBytes[0] * 256 + receivedBytes[1];
            var requestedParameter = receivedBytes[4] * 256 + receivedBytes[5];
            // DoaNumber 1 answers only to 0x2900 to 0x2903 and DoaNumber 2 only to 0x2910 to
            // 0x2913, and in both cases only with message identifier 0x104.
            switch (requestedParameter)
            {
                case 0x2900:
                    if (DoaNumber == 1 && messageIdentifier == 0x104)
                    {
                        _isSubscrForStatus = true;
                    }

                    break;
                case 0x2910:
                    if (DoaNumber == 2 && messageIdentifier == 0x104)
                    {
                        _isSubscrForStatus = true;
                    }

                    break;
                case 0x2901:
                    if (DoaNumber == 1 && messageIdentifier == 0x104)
                    {
                        _isSubscrForTrigger = true;
                    }

                    break;
                case 0x2911:
                    if (DoaNumber == 2 && messageIdentifier == 0x104)
                    {
                        _isSubscrForTrigger = true;
                    }

                    break;
                case 0x2902:
                    if (DoaNumber == 1 && messageIdentifier == 0x104)
                    {
                        _isSubscrForForce = true;
                    }

                    break;
                case 0x2912:
                    if (DoaNumber == 2 && messageIdentifier == 0x104)
                    {
                        _isSubscrForForce = true;
                    }

                    break;
                case 0x2903:
                    if (DoaNumber == 1 && messageIdentifier == 0x104)
                    {
                        _isSubscrForDuration = true;
                    }

                    break;
                case 0x2913:
                    if (DoaNumber == 2 && messageIdentifier == 0x104)
                    {
                        _isSubscrForDuration = true;
                    }

                    break;
                default:
                    break;
            }

            // Door parameters are offset by DoorId, so with DoorId 1 they are 0x1001 and 0x1009.
            // Identifier 0x104 marks a subscription and 0x106 a received status.
            if (requestedParameter == (0x1000 + InitData.DoorId) || requestedParameter == (0x1008 + InitData.DoorId))
            {
                if (messageIdentifier == 0x104)
                    _isSubscrForDoorStatus = true;
                if (messageIdentifier == 0x106)
                    _isReceiveDoorStatus = true;
            }

            // Always false; results reach the caller only through the Wait methods.
            return false;
        }
        
        public byte[] SendApplianceType()
        {
            // Only the two id bytes of the looked-up frame are kept, followed by AppType and
            // AppSize, giving four bytes.
            var msgData = HandleBytes.GetBytes("SetApplianceType", 0);
            var bytes = new byte[]
            {
                msgData[0], msgData[1], InitData.AppType, InitData.AppSize
            };

            _logger.Info("Send SetApplianceType: {0} - {1}", InitData.AppType, InitData.AppSize);
            return bytes;
        }

        public byte[] SendInitResponse()
        {
            // Six bytes: the id and data bytes 2 to 5 of the frame.
            var msgData = HandleBytes.GetBytes("InitResponse", 0);
            var bytes = new byte[]
            {
                msgData[0], msgData[1], msgData[2], msgData[3], msgData[4], msgData[5]
            };

            _logger.Info("Send InitResponse");
            return bytes;
        }

        /// <summary>
        /// Returns true once per received subscription and then resets, so a caller polls until it
        /// gets true.
        /// </summary>
        public bool WaitSubscrDoorStatus()
        {
            if (_isSubscrForDoorStatus == false)
            {
                return false;
            }

            _isSubscrForDoorStatus = false;

            _logger.Info($"Received SubscrDoorStatus");

            return true;
        }

        public byte[] SendRespSubscrDoorStatus()
        {
            // With DoaNumber 2 the name is RespondSubscrDoorStatusDoa2. DoorId is added to byte 4
            // and wraps past 255 because of the byte cast.
            var msgData = HandleBytes.GetBytes("RespondSubscrDoorStatusDoa" + DoaNumber, 0); 
            var bytes = new byte[]
            {
                msgData[0], msgData[1], msgData[2], msgData[3],
                (byte)(msgData[4] + InitData.DoorId)
            };

            _logger.Info("Send RespondSubscrDoorStatus: {0}", InitData.DoorId);
            return bytes;
        }

        public bool WaitDoorStatus()
        {
            if (_isReceiveDoorStatus==false)
            {
                return false;
            }

            _isReceiveDoorStatus = false;

            _logger.Info($"Received door status");

            return true;
        }

        public bool WaitStatusResponse()
        {
            if (_isSubscrForStatus==false)
            {
                return false;
            }

            _isSubscrForStatus = false;

            _logger.Info($"Received status response");

            return true;
        }
        
        /// <summary>
        /// Returns the full seven-byte frame, with value 1 placed in the trailing zero slots.
        /// </summary>
        public byte[] SendStatus() => HandleBytes.GetBytes("ExchDoaStatusDoa" + DoaNumber, 0x1);

        public bool WaitTriggerResponse()
        {
            if (_isSubscrForTrigger==false)
            {
                return false;
            }

            _isSubscrForTrigger = false;

            _logger.Info($"Received trigger response");

            return true;
        }

        public byte[] SendTrigger() => HandleBytes.GetBytes("ExchDoaTriggerDoa" + DoaNumber, 0x1);

        public bool WaitForceResponse()
        {
            if (_isSubscrForForce == false)
            {
                return false;
            }
            
            _isSubscrForForce = false;

            _logger.Info($"Received force response");

            return true;
        }

        public byte[] SendForce() => HandleBytes.GetBytes("ExchDoaForceDoa" + DoaNumber, 0);

        public bool WaitDurationResponse()
        {
            if (_isSubscrForDuration == false)
            {
                return false;
            }
            
            _isSubscrForDuration = false;

            _logger.Info($"Received duration response");

            return true;
        }

        /// <summary>
        /// Value 2 goes into the trailing zero slots of the duration frame.
        /// </summary>
        public byte[] SendDuration() => HandleBytes.GetBytes("ExchDoaDurationDoa" + DoaNumber, 2);

        public byte[] SendRequestIdentification()
        {
            var msgData = HandleBytes.GetBytes("RequestIdentification", 0x11);
            // Only the id and the first data byte are returned.
            var bytes = new byte[]
            {
                msgData[0], msgData[1], msgData[2]
            };

            return bytes;
        }
    }
}
