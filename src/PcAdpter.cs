/*
 * Wraps one serial port for request/reply exchanges. Setup copies line settings while the port is
 * closed, Open and Close toggle it, and each DBSend overload clears the buffers, writes a request
 * and reads one reply through Receive and ReadData. An AutoResetEvent created signalled serves as
 * a lock shared by these calls, so only one of them uses the port at a time. DBSend takes the lock
 * and Receive gives it back, both on success and on every exception it throws. Text requests
 * expect a reply line ending in CR LF, while binary requests expect a reply whose first byte holds
 * its own length.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;

namespace FCTerm3
{
    /// <summary>
    /// パソコンのシリアルポート受信
    /// </summary>
    public class PcAdpter
    {
        /// <summary>
        /// COMポートのオブジェクト
        /// </summary>
        public System.IO.Ports.SerialPort Port { get; private set; }

        /// <summary>
        /// ループバックかどうか
        /// </summary>
        public bool Loopback { get; private set; }

        /// <summary>
        /// ロックイベント
        /// </summary>
        private AutoResetEvent lockEvent;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="nm">ポート名</param>
        public PcAdpter(string nm)
        {
            //PCの方を初期化する
            Port = new System.IO.Ports.SerialPort(nm);

            // Starting signalled lets the first WaitOne pass at once; each holder must call Set to
            // let the next caller in.
            lockEvent = new AutoResetEvent(true);
        }

        /// <summary>
        /// 設定を行う。
        /// </summary>
        /// <param name="setting">ポート設定</param>
        public void Setup(DriverInterface.PortSetting setting)
        {
            // Settings are only changed while the port is closed; an open port makes this throw
            // before the lock is taken.
            if (Port.IsOpen)
            {
                throw new Exception(Properties.Resources.ComExceptionMsg0);
            }

            try
            {
                lockEvent.WaitOne();

                //ループバックにチェック
                this.Loopback = false;

                Port.BaudRate = setting.BaudRate;
                Port.Parity = setting.Parity;
                Port.StopBits = setting.StopBits;
                // ReadLine in ReadData splits replies on this CR LF sequence.
                Port.NewLine = "\r\n";
                Port.DataBits = setting.DataBits;
                // ReadTimeout bounds each ReadLine or ReadByte call at 300 ms, separately from the
                // 700 ms limit on a whole binary reply.
                Port.ReadTimeout = 300;
                Port.WriteTimeout = 100;

            }
            finally
            {
                lockEvent.Set();
            }

        }

        /// <summary>
        /// ポートを開ける
        /// </summary>
        public void Open()
        {
            lockEvent.WaitOne();
            try
            {
                Port.Open();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                lockEvent.Set();
            }
        }

        /// <summary>
        /// ポートを閉じる
        /// </summary>
        public void Close()
        {
            lockEvent.WaitOne();
            try
            {
                Port.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                lockEvent.Set();
            }
        }

        /// <summary>
        /// 開いているかどうかを返す。
        /// </summary>
        private bool IsOpen { get => Port.IsOpen; }

        /// <summary>
        /// 送信する
        /// </summary>
        /// <param name="send">送信データ</param>
        /// <param name="recv">受信データを返す</param>
        public void DBSend(string send, ref byte[] recv)
        {
            lockEvent.WaitOne();
            // recv is cleared first, so a caller that catches an exception never sees data from an
            // earlier exchange.
            recv = null;

            if (!Port.IsOpen)
            {
                lockEvent.Set();
                throw new Exception(Properties.Resources.ComExceptionMsg0);
            }

            // Leftover bytes from an earlier exchange are dropped, so the following read only sees
            // the reply to this request.
            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();


            try
            {
                Port.Write(send);
            }
            catch (Exception e)
            {
                lockEvent.Set();
                throw e;
            }

            Receive(ref recv, false);
        }

        /// <summary>
        /// バイナリ送信する
        /// </summary>
        /// <param name="send">送信データ</param>
        /// <param name="recv">受信データを返す</param>
        public void DBSend(byte[] send, ref byte[] recv)
        {
            lockEvent.WaitOne();
            recv = null;

            if (!Port.IsOpen)
            {
                lockEvent.Set();

                throw new Exception(Properties.Resources.ComExceptionMsg0);
            }

            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();

            try
            {
                
                Port.Write(send, 0, send.Length);
            }
            catch (Exception e)
            {
                lockEvent.Set();
                throw e;
            }


            Receive(ref recv, true);
        }

        /// <summary>
        /// Must be entered while lockEvent is held, as both DBSend overloads do, because it calls
        /// Set on every path. A null result is turned into an exception, so a normal return always
        /// leaves recv non-null.
        /// </summary>
        public void Receive(ref byte[] recv, bool is_byte)
        {
            // With Loopback set, a first reply is read and checked, and then the reply that is
            // returned is read by the step below.
            if (Loopback)
            {
                try
                {
                    recv = ReadData(is_byte);
                }
                catch (Exception e)
                {
                    lockEvent.Set();
                    throw new Exception(
                        String.Format(Properties.Resources.ComExceptionMsgLoopBack, e.Message), e);
                }


                if (recv == null)
                {
                    lockEvent.Set();
                    throw new Exception(Properties.Resources.ComExceptionMsg1);
                }
            }

            try
            {
                recv = ReadData(is_byte);
            }
            catch (Exception e)
            {
                lockEvent.Set();
                throw new Exception(String.Format(Properties.Resources.ComExceptionMsg1, e.Message), e);
            }

            lockEvent.Set();

            if (recv == null)
            {
                throw new Exception(Properties.Resources.ComExceptionMsg1);
            }


        }

        /// <summary>
        /// 受信データを読み込む
        /// </summary>
        /// <param name="is_byte">true:バイナリ false:テキスト行</param>
        /// <returns>受信データ</returns>
        private byte[] ReadData(bool is_byte)
        {
            if (!is_byte)
            {
                try
                {
                    string msg = Port.ReadLine();

                    // ReadLine strips the CR LF and then the first 7 characters are dropped: a
                    // 10-character line yields its last 3 bytes, and a line of 7 or fewer
                    // characters yields an empty array.
                    return ASCIIEncoding.ASCII.GetBytes(msg.Substring(Math.Min(msg.Length, 7)));
                }
                catch (Exception e)
                {
                    throw e;
                }

            }
            else
            {
                int size;
                try
                {
                    // The first byte is the total reply length including itself; a length of 0
                    // returns null, which Receive reports as an error.
                    size = Port.ReadByte();

                    if(size == 0)
                    {
                        return null;
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }

                // The length comes from a single byte, so the cast keeps it unchanged; for
                // example, size 5 gives a 5-byte buffer that expects 4 more bytes.
                var buff = new byte[(byte)size];
                buff[0] = (byte)size;

                //全体の受信時間
                var outtime = DateTime.Now;
                outtime = outtime.AddMilliseconds(700);

                while (true)
                {
                    // Waits until the remaining size - 1 bytes are buffered, polling with Sleep(0)
                    // until 700 ms after the length byte arrived.
                    if (Port.BytesToRead >= (size - 1))
                    {
                        break;

                    }
                    
                    if(outtime< DateTime.Now)
                    {
                        // On timeout, whatever partial data arrived is drained from the port
                        // before the exception is thrown.
                        int num = Port.BytesToRead;
                        var buff2 = new byte[1+num];
                        buff2[0] = buff[0];
                        Port.Read(buff2, 1, num);

                        throw new Exception();
                    }
                    else
                    {
                        Thread.Sleep(0);
                    }
                }

                Port.Read(buff, 1, (size - 1));


                return buff;
            }
        }

        public string SettingMessage
        {
            // For example, port COM3 at 9600 baud gives "COM3 9600bps " with a trailing space when
            // Loopback is off.
            get =>
                String.Format("{0} {1}bps {2}", Port.PortName, Port.BaudRate,
                (Loopback ? "Loopback" : ""));
        }




    }



}
