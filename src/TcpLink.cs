using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace valraDex
{
    /// <summary>
    /// 处理上位机发送来的数据后，所调用的委托类型
    /// </summary>
    /// <param name="revStr"></param>
    public delegate void ProcessDelegate(string revStr);

    public enum Data_Type
    {            
        /// <summary>站点基本信息</summary>
        StationInfo = 1,
        /// <summary>实时数据</summary>
        RealData = 2,
        /// <summary>站点监测项目</summary>
        StationItem = 3,
        /// <summary>监测项目实时数据</summary>
        StationData = 4,
        /// <summary>实时警情</summary>
        StationAlert = 5,
        /// <summary>历史数据</summary>
        HistoryData = 6,
        /// <summary>历史警情</summary>
        HistoryAlert = 7
    }

    public class TcpLink
    {
        const string HEADER = "Get /Read&type=";
        //数据后缀，
        const string ENDER = " /REAL";
        public Socket tcpSocket = null;
        /// <summary>
        /// 用于WinForm中前台的显示
        /// </summary>
        public string msg;

        /// <summary>
        /// 上传处理的函数代理
        /// </summary>
        public event ProcessDelegate ProcessEvent;

        public bool tcpState = false;
        //接收数据的缓冲区，当一次接收的数据较大时，
        //可以进行分批接收然后显示，在接收的过程中添加接收的数据到这里
        private StringBuilder revStr = new StringBuilder();
        // The socket whose receive loop runs; each socket gets one loop.
        private Socket receiving = null;

        #region constructors
        /// <summary>
        /// Connection is asynchronous, so sends made right after construction are skipped until
        /// Connected turns true; AsyncConnected starts receiving once the connect completes.
        /// </summary>
        public TcpLink(string ip, int port)
        {
            this.Connect(ip, port);
        }
        #endregion        

        /// <summary>
        /// 数据接收完毕后，会执行通过ProcessDelegate定义的函数
        /// </summary>
        /// <param name="revStr"></param>
        public void OnReceivedData(string revStr)
        {
            // Falls back to t_ProcessEvent only when nobody has subscribed, so the default handler
            // is attached at most once.
            if (ProcessEvent == null)
                this.ProcessEvent += new ProcessDelegate(this.t_ProcessEvent);

            //这里是执行当收到数据后，上位机应该处理的事件
            this.ProcessEvent(revStr);
        }
      

        private void t_ProcessEvent(string revStr)
        {

            this.msg = "Received OK";
        }

        /// <summary>
        /// 向计算机写入实时站点基本数据
        /// </summary>
        /// <param name="dt"></param>
        public void ReadData(int dt)
        {
            // For example, dt 3 gives "Get /Read&type=3 /REAL".
            string strData = HEADER + dt.ToString() + ENDER;
            this.SendStringToClient(strData);
        }
        public void ReadData(int dt, int dcIndex, String startTime, String stopTime)
        {
            // Times are inserted as given, with no escaping; a space or "&" in them changes the
            // request.
            String format = "Get /Read&type={0}&station={1}&starttime={2}&stoptime={3} /REAL";
            String strData = String.Format(format, dt, dcIndex, startTime, stopTime);
            this.SendStringToClient(strData);
        }
        
        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (tcpSocket != null)
                {
                    tcpSocket.Close();
                    tcpSocket = null;
                }
            }
            catch
            {

            }
        }

        #region private 
        protected void WaitForData()
        {
            try
            {
                StateObject oState = new StateObject();
                oState.workSocket = this.tcpSocket;
                // Only the first call for a socket starts its receive loop, which then keeps itself
                // going; later calls (sends call this on completion) leave it and revStr alone.
                if (Interlocked.Exchange(ref this.receiving, oState.workSocket) == oState.workSocket)
                    return;
                // Discards any partial reply gathered so far.
                this.revStr.Clear();

                this.tcpSocket.BeginReceive(oState.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(OnDataReceived), oState);
            }
            catch
            {
                // No loop runs on this socket, so a later call may start one.
                this.receiving = null;
                this.tcpState = false;
            }
        }

        private void OnDataReceived(IAsyncResult ar)
        {
            try
            {
                StateObject oState = (StateObject)ar.AsyncState;
                Socket socket = oState.workSocket;
                int iReceived = socket.EndReceive(ar);
                if (iReceived > 0)
                {
                    // The loop's decoder keeps a multi-byte UTF-8 character split across two reads.
                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(iReceived)];
                    this.revStr.Append(chars, 0, oState.decoder.GetChars(oState.buffer, 0, iReceived, chars, 0));
                    //如果一次数据接收完毕，则需要统一处理
                    if (iReceived < StateObject.BufferSize)
                    {
                        try
                        {
                            // Runs on the socket callback thread, not the UI thread; handler
                            // exceptions are swallowed so receiving continues.
                            this.OnReceivedData(this.revStr.ToString());
                        }
                        catch
                        {
                        }
                        this.revStr.Clear();
                    }
                }
                else
                {
                    // 0 bytes: the peer has closed, so this receive loop ends.
                    return;
                }

                //Start Receiving on Socket with new Callback
                socket.BeginReceive(oState.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(this.OnDataReceived), oState);
                oState = null;

            }
            catch
            {
                // Any receive failure, including a closed socket, ends this receive loop silently.
                return;
            }
        }

        public void Connect(string sIP, int iPort)
        {
            //首先关掉通信端口
            Disconnect();
            // Set true only in AsyncConnected once the connect completes.
            this.tcpState = false;
            try
            {
                tcpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                SocketAsyncEventArgs socketAsyncEventArgs = new SocketAsyncEventArgs();
                socketAsyncEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(AsyncConnected);
                socketAsyncEventArgs.RemoteEndPoint = new IPEndPoint(IPAddress.Parse(sIP), iPort);

                // A connect that completes at once raises no Completed event.
                if (!tcpSocket.ConnectAsync(socketAsyncEventArgs))
                    AsyncConnected(tcpSocket, socketAsyncEventArgs);
            }
            catch
            {
                //do nothing
            }
        }

        private void AsyncConnected(object sender, SocketAsyncEventArgs e)
        {
            // Connected is false when the connect failed, but WaitForData still runs and its error
            // is caught.
            this.tcpState = tcpSocket.Connected;
            this.WaitForData();
        }
        private void SendStringToClient(string strData)
        {
            try
            {
                // Throws if Disconnect has set tcpSocket to null; the catch hides it and nothing
                // is sent.
                if (this.tcpSocket.Connected)
                {
                    byte[] byData = System.Text.Encoding.UTF8.GetBytes(strData);
                    this.tcpSocket.BeginSend(byData, 0, byData.Length, SocketFlags.None, onDataSended, this);
                }
            }
            catch
            {
                //do nothing
            }
        }
        private void SendBytesToClient(byte[] byData)
        {
            try
            {
                if (this.tcpSocket.Connected)
                {
                    this.tcpSocket.BeginSend(byData, 0, byData.Length, SocketFlags.None, onDataSended, this);
                }
            }
            catch
            {
                //do nothing
            }
        }

        private void onDataSended(IAsyncResult ar)
        {
            try
            {
                this.tcpSocket.EndSend(ar);
            }
            catch
            {
                //do nothing
            }
            // Starts receiving if the socket's receive loop has not started yet.
            this.WaitForData();
        }
        #endregion

        public void  WriteData(String itemParam, String itemValue)
        {
           // Values are inserted unescaped, as in the read request.
           String format = "Get /Write&param={0}&value={1} /REAL";
           String str = String.Format(format, itemParam, itemValue);
           this.SendStringToClient(str);
        }
    }
}
