/*
 * Serial-port transport for PcPos. It keeps a port name and baud rate, and Initialization builds a
 * SerialChannel on them only when no channel exists. SetComPort drops the channel when the pair
 * changes, so the next Initialization builds a new one. Dispose runs the base teardown and then
 * sends a dispose message.
 */
using System;
using MessageEngine;
using DALLEVO.PcPos.Infrastructure;

namespace DALLEVO.PcPos.BaseClasses
{
    internal class AldefenCom : PcPos
    {
        internal string PortName;
        internal int BaudRate;

        public AldefenCom(string comPort, int baudRate)
        {
            BaudRate = baudRate;
            PortName = comPort;
            // The flag is set before Creation, so the first channel built is built with
            // ReInitialization true.
            ReInitialization = true;
            ALDEFENMediaType = MediaType.Com;
            Creation();
        }

        /// <summary>
        /// A change in port name or baud rate sets ReInitialization and closes and drops the
        /// channel, so Initialization builds one on the new port; the same pair clears the flag.
        /// </summary>
        public void SetComPort(string comPort, int baudRate)
        {
            if (BaudRate != baudRate || PortName != comPort)
            {
                BaudRate = baudRate;
                PortName = comPort;
                ReInitialization = true;
                if (Channel != null)
                {
                    Channel.disconnect();
                }
                Channel = null;
            }
            else
                ReInitialization = false;
        }

        public override void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType)
        {
            base.Initialization(language, timeout, asyncType);

            if (Channel == null)
            {
                // The handler is attached only here, when a channel is built, so repeated
                // Initialization calls on the same channel do not add it twice.
                Channel =
                    new SerialChannel(ReInitialization, PortName, BaudRate, Pack, SepTimer);
                Channel.ALDEFENSerialDataReceived += ALDEFENSerialResultReceived;
            }
        }

        internal override void Dispose()
        {
            base.Dispose();
            var DisposePcPosMsg = CreateDisposePcPosMsg(Pack);
            // Any failure in send or disconnect is swallowed, so Dispose never throws from here.
            try
            {
                if (Channel != null)
                {
                    Channel.send(DisposePcPosMsg);
                    Channel.disconnect();
                }

            }
            catch (Exception)
            {
            }
        }
    }
}
