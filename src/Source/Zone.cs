/*
 * Holds one zone's directory entry and renders it two ways: as the binary record sent in zone
 * lists and as a tab-separated line for the stats file. The constructor caps title and password at
 * 32 characters and description at 480, and all three must be non-null. Only the player count can
 * change after construction.
 */
using System;
using System.Net;

using Subspace.Net2;

namespace Central
{
    class Zone
    {
        private IPEndPoint _location;
        private ushort _playerCount;
        private ushort _scores;
        private uint _serverVersion;
        private string _title;
        private string _password;
        private string _description;

        public IPEndPoint Location
        {
            get
            {
                return _location;
            }
        }

        public ushort PlayerCount
        {
            get
            {
                return _playerCount;
            }
        }

        public ushort Scores
        {
            get
            {
                return _scores;
            }
        }

        public uint ServerVersion
        {
            get
            {
                return _serverVersion;
            }
        }

        public string Name 
        {
            get
            {
                return _title;
            }
        }

        public string Password 
        {
            get
            {
                return _password;
            }
        }

        public string Description 
        {
            get
            {
                return _description;
            }
        }

        /// <summary>
        /// Counts above 65535 are ignored, keeping the previous value, since the field is 16-bit.
        /// </summary>
        public void UpdatePlayerCount(int newcount)
        {
            if (newcount > 65535)
            {
                return;
            }

            _playerCount =(ushort) newcount;
        }

        public Zone(IPEndPoint location, ushort playerCount, ushort scores, uint serverVersion, string title, string password, string description)
        {
            _location = location;
            _playerCount = playerCount;
            _scores = scores;
            _serverVersion = serverVersion;
            _title = title;
            _password = password;
            _description = description;
            
            // Trim Title
            if (_title.Length > 32)
            {
                 _title = _title.Substring(0, 32);
            }

            // Trim Password
            if (_password.Length > 32)
            {
                _password = _password.Substring(0, 32);
            }

            // Trim Description
            if (_description.Length > 480)
            {
                _description = _description.Substring(0, 480);
            }

        }

        /// <summary>
        /// Record layout: address dword at offset 0, port at 4, players at 6, scores at 8, server
        /// version dword at 10, title in 32 bytes at 14, 32 bytes of padding at 46, then the
        /// trimmed description null-terminated from 78. ZoneDownloader.ProcessZoneList reads these
        /// same offsets, and the password is never sent.
        /// </summary>
        public Message GenerateZoneData()
        {
            Message data = new Message();
            data.PushDWord(BitConverter.ToUInt32(_location.Address.GetAddressBytes(), 0));
            data.PushWord((ushort)_location.Port);
            data.PushWord(_playerCount);
            data.PushWord(_scores);
            data.PushDWord(_serverVersion);
            data.PushFixedLengthString(_title, 32);
            data.PushPadding(32);
            data.PushString_NullTerminated(_description.Trim());

            return data;
        }

        /// <summary>
        /// Columns: address, port, players, scores, title, description; the password and server
        /// version are left out.
        /// </summary>
        public string ToStatsString()
        {
            return String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", _location.Address ,_location.Port, _playerCount, _scores, _title ,_description );
        } 

        public override string ToString()
        {
            return String.Format("{0}\n{1}\n{2}\n{3}\n{4}\n{5}\n{6}\n",_location,_playerCount, _scores, _serverVersion, _title, _password, _description  );
        }
    }
}
