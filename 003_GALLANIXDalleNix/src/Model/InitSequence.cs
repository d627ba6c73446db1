/*
 * Tracks acknowledgements during an initialisation exchange for one of two DOA units and one door.
 * HandleInputMessages decodes a message id from bytes 0–1 and a target id from bytes 4–5, both
 * big-endian, and sets a flag when the pair matches the selected unit or door. Each Wait method
 * polls one flag, returning true once and clearing it, so one received message satisfies one wait.
 * DoaNumber and IdDoor must be set before messages arrive, because they decide which ids count.
 */
using Gallanix.Logging;
using System.Collections.Generic;

namespace GALLANIX.DalleNix.Model
{
    public class InitSequence
    {
        private bool _isSubscrForDoorStatus;
        private bool _isReceiveDoorStatus;
        /// <summary>
        /// A new list is built on every access; index 0 is the default unit and index 1 the second,
        /// and any other DoaNumber value matches no case below.
        /// </summary>
        private static List<string> DoaNumbers => new List<string> { "DOA1", "DOA2" };
        public string DoaNumber { private get; set; }
        public ParameterList ParameterList { get; set; }
        public ParameterList ParameterExpertList { get; set; }
        public byte IdDoor { get; set; }
        private readonly ILogger _logger = Logger<InitSequence>.Create();
        public InitSequence()
        {
            DoaNumber = DoaNumbers[0];
            ParameterList = new ParameterList();
            ParameterExpertList = new ParameterList();
        }
        /// <summary>
        /// The Status, Trigger, Force and Duration entries equal the target ids tested in
        /// HandleInputMessages: 10496–10499 for DOA1 and 10512–10515 for DOA2; the DoorStatus
        /// entries equal 4104 plus the door number.
        /// </summary>
        private static readonly Dictionary<string, int> IdsInit = new Dictionary<string, int>
        {
            { "InitRespondDoa1", 4096 },

            { "InitRespondDoa2", 4096 + 1 },
            { "DoorStatusDoa1", 4096 + 8 },
            { "DoorStatusDoa2", 4096 + 8 + 1 },
            { "StatusDoa1", 9728 + 768 },
            { "StatusDoa2", 9728 + 784 },
            { "TriggerDoa1", 9728 + 769 },
            { "TriggerDoa2", 9728 + 784 + 1 },
            { "ForceDoa1", 9728 + 770 },
            { "ForceDoa2", 9728 + 784 + 2 },
            { "DurationDoa1", 9728 + 771 },
            { "DurationDoa2", 9728 + 784 + 3 },
        };

        private bool _isSubscrForStatus;
        private bool _isSubscrForTrigger;
        private bool _isSubscrForForce;
        private bool _isSubscrForDuration;
        /// <summary>
        /// Always returns false, so results are read through the Wait methods; messages shorter
        /// than six bytes are ignored, and bytes 2–3 are never examined.
        /// </summary>
        public bool HandleInputMessages(byte[] inputBytes)
        {
            if (inputBytes.Length <= 1)
            {
                return false;
            }

            int messId = inputBytes[0] * 256 + inputBytes[1];
            if (inputBytes.Length <= 5)
            {
                return false;
            }

            // Example: bytes 01 04 xx xx 29 00 give messId 260 and num 10496, which sets the
            // status flag when DoaNumber is DOA1; 29 10 (10512) does the same for DOA2.
            int num = inputBytes[4] * 256 + inputBytes[5];
            // Only messId 260 counts for these ids, and each DOA2 case sits 16 above its DOA1
            // counterpart.
            switch (num)
            {
                case 10496:
                    if (DoaNumber == DoaNumbers[0] && messId == 260)
                    {
                        _isSubscrForStatus = true;
                    }

                    break;
                case 10496 + 16:
                    if (DoaNumber == DoaNumbers[1] && messId == 260)
                    {
                        _isSubscrForStatus = true;
                    }

                    break;
                case 10496 + 1:
                    if (DoaNumber == DoaNumbers[0] && messId == 260)
                    {
                        _isSubscrForTrigger = true;
                    }

                    break;
                case 10497 + 16:
                    if (DoaNumber == DoaNumbers[1] && messId == 260)
                    {
                        _isSubscrForTrigger = true;
                    }

                    break;
                case 10496 + 2:
                    if (DoaNumber == DoaNumbers[0] && messId == 260)
                    {
                        _isSubscrForForce = true;
                    }

                    break;
                case 10498 + 16:
                    if (DoaNumber == DoaNumbers[1] && messId == 260)
                    {
                        _isSubscrForForce = true;
                    }
                    break;
                case 10496 + 3:
                    if (DoaNumber == DoaNumbers[0] && messId == 260)
                    {
                        _isSubscrForDuration = true;
                    }

                    break;
                case 10499 + 16:
                    if (DoaNumber == DoaNumbers[1] && messId == 260)
                    {
                        _isSubscrForDuration = true;
                    }

                    break;
            }
            // Door ids are checked apart from the switch: with IdDoor 1 the target is 4105, where
            // messId 260 marks the subscription and 262 marks a received door status.
            if (num == 4096 + 8 + IdDoor)
            {
                switch (messId)
                {
                    case 260:
                        _isSubscrForDoorStatus = true;
                        break;
                    case 262:
                        _isReceiveDoorStatus = true;
                        break;
                }
            }
            return false;
        }
        /// <summary>
        /// Consumes the flag, so a second call returns false until another matching message
        /// arrives.
        /// </summary>
        public bool WaitSubscrDoorStatus()
        {
            if (!_isSubscrForDoorStatus)
            {
                return false;
            }
            _isSubscrForDoorStatus = false;
            _logger.Debug("Received SubscrDoorStatus");
            return true;
        }
        /// <summary>
        /// Uses the same consume-on-read pattern for the door status flag set by messId 262.
        /// </summary>
        public bool WaitDoorStatus()
        {
            if (!_isReceiveDoorStatus)
            {
                return false;
            }
            _isReceiveDoorStatus = false;
            _logger.Debug("Received door status");
            return true;
        }
        /// <summary>
        /// The status, trigger, force and duration waits all follow this pattern, each paired with
        /// one flag set in the switch.
        /// </summary>
        public bool WaitStatusResponse()
        {
            if (!_isSubscrForStatus)
            {
                return false;
            }
            _isSubscrForStatus = false;
            _logger.Debug("Received status response");
            return true;
        }
        public bool WaitTriggerResponse()
        {
            if (!_isSubscrForTrigger)
            {
                return false;
            }
            _isSubscrForTrigger = false;
            _logger.Debug("Received trigger response");
            return true;
        }
        public bool WaitForceResponse()
        {
            if (!_isSubscrForForce)
            {
                return false;
            }
            _isSubscrForForce = false;
            _logger.Debug("Received force response");
            return true;
        }
        public bool WaitDurationResponse()
        {
            if (!_isSubscrForDuration)
            {
                return false;
            }
            _isSubscrForDuration = false;
            _logger.Debug("Received duration response");
            return true;
        }
    }
}
