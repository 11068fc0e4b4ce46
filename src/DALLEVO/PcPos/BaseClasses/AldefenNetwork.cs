/*
 * Network transport for PcPos, keyed by IP address. Initialization builds a NetworkChannel only
 * when no channel exists. Dispose connects if needed, sends the dispose message, then disconnects
 * and clears the channel, IP and port before running the base teardown.
 */
using System;
using MessageEngine;
using DALLEVO.PcPos.Infrastructure;

namespace DALLEVO.PcPos.BaseClasses
{
    /// <summary>
    /// Network transport. Only the IP comes from the caller; the port always comes from
    /// Common.AldeFenPort.
    /// </summary>
    internal class AldefenNetwork : PcPos
    {
        internal string Ip;
        internal int Port;
        internal int AldefenDisposePermission;

        public AldefenNetwork(string ip)
            
        {
            Port = Common.AldeFenPort;
            Ip = ip;
            AldefenDisposePermission = 0;
            ALDEFENMediaType = MediaType.Network;
            Creation();
        }

        /// <summary>
        /// Only the IP is compared; the existing channel is left in place, so Initialization reuses
        /// it while it is non-null.
        /// </summary>
        public void SetIpPort(string ip)
        {
            if (ip != Ip)
            {
                Ip = ip;
                Port = Common.AldeFenPort;
                ReInitialization = true;
            }
            else
                ReInitialization = false;
        }

        public override void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType)
        {
            base.Initialization(language, timeout, asyncType);

            if (Channel == null)
            {
                Channel =
                    new NetworkChannel(ReInitialization, Ip, Port, Pack, SepTimer);
                Channel.ALDEFENSerialDataReceived += ALDEFENSerialResultReceived;
            }
        }

        internal override void Dispose()
        {
            // The message is built before the try, so a failure while building it is not
            // swallowed.
            var DisposePcPosMsg = CreateDisposePcPosMsg(Pack);
            try
            {
                if (Channel != null)
                {
                    // The dispose message needs a live link, so a dropped connection is reopened
                    // first.
                    if (!Channel.isConnected())
                        Channel.connect();
                    Channel.send(DisposePcPosMsg);
                    Channel.disconnect();
                    Channel = null;
                    // After a clean dispose Ip is empty, so any later SetIpPort with a non-empty
                    // IP counts as a change and sets ReInitialization. If send throws, these
                    // resets are skipped and the old values stay.
                    Port = 0;
                    Ip = string.Empty;
                }
            }
            catch (Exception)
            {
            }
            base.Dispose();
        }
    }
}
