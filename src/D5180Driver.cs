using DataSetting;
using FCTerm3.Properties;
using System;
using System.IO.Ports;

namespace FCTerm3
{
    /// <summary>
    /// D5180 のドライバ
    /// </summary>
    /// <remarks>
    /// The drive speaks binary frames on the serial line, 9600 bps, 8 data bits, no parity, one
    /// stop bit. All values are little-endian.
    ///   request: len station op args... sum
    ///   reply:   len station op status data... sum
    /// len is the whole frame's length in bytes, len and sum included; station is
    /// Settings.Default.Address (0 to 31); sum is the low byte of the sum of all earlier bytes of
    /// the frame; status is 0 when the drive has done the command, else it refused it.
    ///   'R' page command         reads a register: data int32 value
    ///   'W' page command value   writes a register, the value in as many bytes as its size
    ///   'E'                      saves the registers to EEPROM
    ///   'M'                      monitor: data int32 command position, int32 encoder position,
    ///                            uint16 alarm bitmap, uint8 temperature
    ///   'C'                      clears the alarms
    /// A frame for another station, or with a bad sum, gets no reply.
    /// </remarks>
    public class D5180Driver : DriverInterface
    {
        private const byte OpRead = (byte)'R';
        private const byte OpWrite = (byte)'W';
        private const byte OpSave = (byte)'E';
        private const byte OpMonitor = (byte)'M';
        private const byte OpClear = (byte)'C';

        /// <summary>
        /// The length of a reply without data: len station op status sum.
        /// </summary>
        private const int ReplyHeader = 5;

        public override int base_number { get; set; }
        public override bool IsResetable { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public D5180Driver()
        {
            DriverName = "D5180";
            DriverVersion = "1.0";
            setting = new PortSetting
            {
                BaudRate = 9600,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One
            };
            base_number = 16;
            IsResetable = true;
        }

        /// <summary>
        /// op と引数にフレームの長さ、局番、チェックサムを付ける
        /// </summary>
        public override byte[] MakePacket(byte[] cmd)
        {
            byte[] packet = new byte[cmd.Length + 3];
            packet[0] = (byte)packet.Length;
            packet[1] = Settings.Default.Address;
            cmd.CopyTo(packet, 2);
            packet[packet.Length - 1] = CheckSum(packet, packet.Length - 1);
            return packet;
        }

        private static byte CheckSum(byte[] data, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += data[i];
            }
            return (byte)sum;
        }

        public override void SendCmd(byte[] cmd, ref byte[] rcv)
        {
            adpter.DBSend(MakePacket(cmd), ref rcv);
            ChkPacket(cmd, rcv);
        }

        /// <summary>
        /// 応答フレームが送ったコマンドへのものかを調べる
        /// </summary>
        public override void ChkPacket(byte[] cmd, byte[] rcv)
        {
            string fault = null;
            if (rcv.Length < ReplyHeader || rcv[0] != rcv.Length)
            {
                fault = "length";
            }
            else if (rcv[1] != Settings.Default.Address)
            {
                fault = "station";
            }
            else if (rcv[2] != cmd[0])
            {
                fault = "op";
            }
            else if (rcv[rcv.Length - 1] != CheckSum(rcv, rcv.Length - 1))
            {
                fault = "sum";
            }
            if (fault != null)
            {
                throw new Exception(String.Format(Resources.ComExceptionMsg1, fault));
            }
        }

        /// <summary>
        /// ドライブが拒否したら例外を投げる
        /// </summary>
        public override void ChkResponse(byte[] rcv, int pos)
        {
            if (rcv[pos] != 0)
            {
                throw new Exception(String.Format("The drive refused the command (status {0}).", rcv[pos]));
            }
        }

        /// <summary>
        /// Sends a command whose reply brings data, and returns the reply once its status and
        /// length are checked.
        /// </summary>
        private byte[] Query(byte[] cmd, int dataLength)
        {
            byte[] rcv = new byte[255];
            SendCmd(cmd, ref rcv);
            ChkResponse(rcv, 3);
            if (rcv.Length < ReplyHeader + dataLength)
            {
                throw new Exception(String.Format(Resources.ComExceptionMsg1, "length"));
            }
            return rcv;
        }

        public override int SendGetValue(byte address, byte cmd)
        {
            byte[] rcv = Query(new byte[] { OpRead, address, cmd }, 4);
            return BitConverter.ToInt32(rcv, 4);
        }

        public override void SendValue(byte address, byte cmd, int value, int keta)
        {
            byte[] frame = new byte[3 + keta];
            frame[0] = OpWrite;
            frame[1] = address;
            frame[2] = cmd;
            for (int i = 0; i < keta; i++)
            {
                frame[3 + i] = (byte)(value >> (8 * i));
            }
            SendCmd(frame);
        }

        public override void SaveEEPROM()
        {
            SendCmd(new byte[] { OpSave });
        }

        /// <summary>
        /// モニタ値を読む。BeginGraph で開いたポートを使う。
        /// </summary>
        public override void ValueRead(ValueReadContext val)
        {
            byte[] rcv = Query(new byte[] { OpMonitor }, 11);
            val.CommandPosition = BitConverter.ToInt32(rcv, 4);
            val.EncoderPosition = BitConverter.ToInt32(rcv, 8);
            val.Diff = val.CommandPosition - val.EncoderPosition;
            val.D5180AlarmBitmap = BitConverter.ToUInt16(rcv, 12);
            val.Temperature = rcv[14];
            val.CommandPositionOffset = CommandPositionOffset;
            val.EncoderPositionOffset = EncoderPositionOffset;
            val.AlertMessage = AlarmToText(val.D5180AlarmBitmap);
        }

        public override PointItem Graph(long t)
        {
            var val = new ValueReadContext();
            ValueRead(val);
            return new PointItem(t, val.CommandPosition - CommandPositionOffset,
                val.EncoderPosition - EncoderPositionOffset);
        }

        /// <summary>
        /// アラームを解除する
        /// </summary>
        public override void Reset()
        {
            SendCmd(new byte[] { OpClear });
        }

        /// <summary>
        /// 今の位置を原点にする
        /// </summary>
        public override void PositionReset()
        {
            var val = new ValueReadContext();
            ValueRead(val);
            CommandPositionOffset = val.CommandPosition;
            EncoderPositionOffset = val.EncoderPosition;
        }

        /// <summary>
        /// 接続時にドライブの値を読み込む
        /// </summary>
        public override void Init(ParameterContext prm)
        {
            Read(prm);
        }
    }
}
