/*
 * Implements the shared half of a serial-port device driver: subclasses supply packet framing,
 * value transfer and device commands, while this base class sets up the adapter and reads or
 * writes whole parameter sets. Read and Write each set up the adapter from the saved port name,
 * open it, run their helper and close it in a finally block. The helpers group parameter
 * attributes by the command byte taken from their ID, so fields packed into one register share one
 * device transfer. BeginGraph opens the port for graphing, and EndGraph starts a 200 ms timer
 * whose tick closes it.
 */
using DataSetting;
using FCTerm3.Properties;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Threading;

namespace FCTerm3
{
    public abstract class DriverInterface
    {
        public string DriverVersion { get; protected set; }
        public string DriverName { get; protected set; }

        /// <summary>
        /// Adapter shared by Read, Write and graphing; AdpterSetup creates or replaces it, and the
        /// setting below is applied to it on every setup.
        /// </summary>
        protected PcAdpter adpter;
        protected PortSetting setting;

        /// <summary>
        /// Fires once after EndGraph to close the port late, not to poll.
        /// </summary>
        private DispatcherTimer dispatcherTimer = new DispatcherTimer();

        /// <summary>
        /// Radix used to parse the command byte and size from attribute ID and Meta strings, e.g.
        /// with 16 the text "1A" becomes 26.
        /// </summary>
        public abstract int base_number { get; set; }
        public abstract bool IsResetable { get; set; }

        public abstract byte[] MakePacket(byte[] cmd);
        public abstract void SendValue(byte address, byte cmd, int value, int keta);
        public abstract int SendGetValue(byte address, byte cmd);
        public abstract void SaveEEPROM();
        public abstract void ValueRead(ValueReadContext val);
        public abstract void SendCmd(byte[] cmd, ref byte[] rcv);
        public abstract void ChkPacket(byte[] cmd, byte[] rcv);
        public abstract void ChkResponse(byte[] rcv, int pos);
        public abstract void Reset();
        public abstract void PositionReset();
        public abstract void Init(ParameterContext prm);
        public abstract PointItem Graph(long t);

        public DriverInterface()
        {
            dispatcherTimer.Interval = new TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 0, milliseconds: 200);
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            CommandPositionOffset = 0;
            EncoderPositionOffset = 0;
        }


        /// <summary>
        /// Reuses the current adapter unless none exists or the configured port name has changed,
        /// and reapplies the port setting in every case.
        /// </summary>
        protected virtual void AdpterSetup()
        {
            if (adpter == null)
            {
                adpter = new PcAdpter(Settings.Default.Port);
            }
            else if (Settings.Default.Port != adpter.Port.PortName)
            {
                adpter = new PcAdpter(Settings.Default.Port);
            }
            adpter.Setup(setting);
        }

        /// <summary>
        /// Uses a 255-byte receive buffer and checks the reply from position 3.
        /// </summary>
        protected void SendCmd(byte[] cmd)
        {
            byte[] rcv = new byte[255];
            SendCmd(cmd, ref rcv);
            ChkResponse(rcv, 3);
        }

        /// <summary>
        /// Secret attributes are skipped here. The SortedList keys on command byte, so each command
        /// is queried once, in ascending order, at address 0.
        /// </summary>
        internal void ReadHelper(ParameterContext prm)
        {
            SortedList<byte, ParameterAgent> dic = new SortedList<byte, ParameterAgent>();

            foreach (ParameterAttribute attr in prm.Attributes)
            {
                if (attr.IsSecret)
                {
                    continue;
                }

                ParameterAgent pm = new ParameterAgent(attr, base_number);
                if (dic.IndexOfKey(pm.Command) < 0)
                {
                    dic.Add(pm.Command, pm);
                }
                else
                {
                    dic[pm.Command].ParameterAttributes.Add(attr);
                }
            }

            foreach (ParameterAgent pm in dic.Values)
            {
                pm.Value = SendGetValue(0, pm.Command);

                foreach (ParameterAttribute attr in pm.ParameterAttributes)
                {
                    // One Meta entry means the whole value; three mean size, shift, mask, with
                    // shift and mask parsed in base 10. For shift 4, mask 240 and a read value of
                    // 90, 90 & 240 = 80 and 80 >> 4 = 5. Any other count throws.
                    string[] meta = attr.Meta.Split(',');
                    if (meta.Length == 1)
                    {
                        attr.Value = pm.Value.ToString();
                    }
                    else if (meta.Length == 3)
                    {
                        int mask = Convert.ToInt32(meta[2]);
                        int shift = Convert.ToInt32(meta[1]);
                        int val = pm.Value;
                        val &= mask;
                        val >>= shift;
                        attr.Value = val.ToString();
                    }
                    else
                    {
                        throw new Exception("parameter meta error");
                    }
                }
            }
        }

        internal void Read(ParameterContext prm)
        {
            // The port must be open before ReadHelper sends anything; the finally block closes it
            // even when reading fails.
            AdpterSetup();
            adpter.Open();
            if (!adpter.Port.IsOpen)
            {
                throw new Exception(Resources.ComExceptionMsg0);
            }
            try
            {
                ReadHelper(prm);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                adpter.Close();
            }
        }

        /// <summary>
        /// Unlike ReadHelper, secret attributes are grouped too, so they can be written in the
        /// second pass below.
        /// </summary>
        private void WriteHelper(ParameterContext prm)
        {
            SortedList<byte, ParameterAgent> dic = new SortedList<byte, ParameterAgent>();

            foreach (ParameterAttribute attr in prm.Attributes)
            {
                ParameterAgent pm = new ParameterAgent(attr, base_number);
                string[] meta = attr.Meta.Split(',');
                if (dic.IndexOfKey(pm.Command) < 0)
                {
                    dic.Add(pm.Command, pm);
                    // The first attribute seen for a command starts the register; a packed field
                    // is shifted and masked into place as the later fields are, which are then
                    // ORed on top of it.
                    pm.Value = Convert.ToInt32(attr.Value);
                    if (meta.Length == 3)
                    {
                        pm.Value = (pm.Value << Convert.ToInt32(meta[1])) & Convert.ToInt32(meta[2]);
                    }
                }
                else
                {
                    ParameterAgent item = dic[pm.Command];
                    item.ParameterAttributes.Add(attr);
                    // A plain field replaces the whole register value, dropping any packed fields
                    // already ORed in.
                    if (meta.Length == 1)
                    {
                        item.Value = Convert.ToInt32(attr.Value);
                    }
                    else if (meta.Length == 3)
                    {
                        // For shift 4, mask 240 and a field value of 5, 5 << 4 = 80, and 80 & 240
                        // = 80, which is ORed into the register.
                        int mask = Convert.ToInt32(meta[2]);
                        int shift = Convert.ToInt32(meta[1]);
                        int val = Convert.ToInt32(attr.Value);
                        val <<= shift;
                        val &= mask;
                        item.Value |= val;
                    }
                }
            }

            // IsSecret and SkipWrite come from the first attribute that created each agent.
            // Non-secret commands are sent first.
            foreach (ParameterAgent pm in dic.Values)
            {
                if (pm.IsSecret)
                {
                    continue;
                }
                SendValue(0, pm.Command, pm.Value, pm.Size);
            }

            // Secret commands are sent after all others, except those marked SkipWrite.
            foreach (ParameterAgent pm in dic.Values)
            {
                if (!pm.IsSecret || pm.SkipWrite)
                {
                    continue;
                }
                SendValue(0, pm.Command, pm.Value, pm.Size);
            }

            // The read timeout is raised to 1000 ms for the EEPROM save and then set back.
            int readTimeout = adpter.Port.ReadTimeout;
            adpter.Port.ReadTimeout = 1000;
            SaveEEPROM();
            adpter.Port.ReadTimeout = readTimeout;
        }

        internal void Write(ParameterContext prm)
        {
            AdpterSetup();
            adpter.Open();
            if (!adpter.Port.IsOpen)
            {
                throw new Exception(Resources.ComExceptionMsg0);
            }
            try
            {
                WriteHelper(prm);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                adpter.Close();
            }
        }

        /// <summary>
        /// Both offsets start at 0 in the constructor and can only be changed inside the assembly.
        /// </summary>
        public int CommandPositionOffset { get; internal set; }
        public int EncoderPositionOffset { get; internal set; }

        /// <summary>
        /// Leaves the port open so repeated Graph calls can use it until EndGraph.
        /// </summary>
        internal void BeginGraph()
        {
            AdpterSetup();
            adpter.Open();
        }

        /// <summary>
        /// Closing is deferred by the 200 ms timer interval rather than done here.
        /// </summary>
        internal void EndGraph()
        {
            dispatcherTimer.IsEnabled = true;
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Disabling the timer first makes the tick act once per EndGraph.
            dispatcherTimer.IsEnabled = false;
            adpter.Close();
        }
        /// <summary>
        /// Default text is the code's ToString result; subclasses can override it to give alarm
        /// descriptions.
        /// </summary>
        public virtual string AlarmToText(object code)
        {
            return code.ToString();
        }

        /// <summary>
        /// Holds one command byte, its size, the combined register value, and every attribute that
        /// maps onto that command.
        /// </summary>
        private class ParameterAgent
        {
            public ParameterAgent()
            {
                ParameterAttributes = new List<ParameterAttribute>();
            }
            public ParameterAgent(ParameterAttribute p, int base_number)
            {
                ParameterAttributes = new List<ParameterAttribute>();

                // The command is the part of the ID before the first '-', and the size is the
                // first Meta entry, both parsed in base_number.
                string[] id = p.ID.Split('-');
                Command = Convert.ToByte(id[0], base_number);

                string[] meta = p.Meta.Split(',');
                Size = Convert.ToByte(meta[0], base_number);

                IsSecret = p.IsSecret;
                SkipWrite = p.SkipWrite;

                ParameterAttributes.Add(p);
            }

            public List<ParameterAttribute> ParameterAttributes { get; set; }
            public byte Command { get; private set; }
            public byte Size { get; private set; }
            public int Value { get; set; }
            public bool IsSecret { get; set; }
            public bool SkipWrite { get; set; }
        }

        /// <summary>
        /// Serial line parameters handed to the adapter in AdpterSetup.
        /// </summary>
        public struct PortSetting
        {
            public int BaudRate;
            public StopBits StopBits;
            public int DataBits;
            public Parity Parity;
        }
    }
}
