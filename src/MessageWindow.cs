/*
 * Connects a native UDP messaging library to managed code through a hidden window. The native side
 * posts window messages that carry received data, log bytes or a status-change code, and WndProc
 * turns them into managed objects. The window is built lazily by MessageInstance, and its
 * constructor starts the native instance and registers the window handle as the receiver. Each
 * decoded item is stored as ReceivedMessage, appended to AllMessage and announced through
 * PropertyChanged, so listeners read ReceivedMessage inside their handler. Peer records arrive as
 * fixed-layout PEERINFO structs read one after another from native arrays.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Micaps.Msg;
using Micaps.Message;

namespace Micaps.AddIn.UDPMessageCenter
{
    /// <summary>
    /// One peer record as laid out by the native library. The ByValTStr fields are inline character
    /// arrays marshalled with the default ANSI char set, so their SizeConst values and the field
    /// order must match the native struct exactly, or every later field is read at the wrong
    /// offset.
    /// </summary>
    public struct PEERINFO
    {
        /// <summary>
        /// Inline buffer of 40 characters including the terminator; a longer name is cut when
        /// marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
        public string m_strPeerName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string m_strPeerIP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string m_strInnerIP;
        public UInt16 m_iPeerPort;
        public UInt16 m_iInnerPort;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
        public string m_strLoginServeName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string m_iLoginServerIP;
        public UInt16 m_iLoginServerPort;
        public int m_iPeerContacted;
        public int m_iUnResponTime;
        /// <summary>
        /// Gives "peer name@login server name", for example "user1@center".
        /// </summary>
        public override string ToString()
        {
            return this.m_strPeerName + "@" + this.m_strLoginServeName;
        }
    } ;
    /// <summary>
    /// Holds the single MessageWindow instance.
    /// </summary>
    public class MessageInstance
    {
        private static MessageWindow _instance = null;
        /// <summary>
        /// The first read creates the window and its handle on the calling thread, and posted
        /// native messages are dispatched by that thread's message loop.
        /// </summary>
        public static MessageWindow Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MessageWindow();
                }
                return _instance;
            }
        }
    }
}
namespace Micaps.AddIn.UDPMessageCenter
{
    public class MessageWindow : System.Windows.Forms.Form
    {
        private const int WM_USER = 1024;
        /// <summary>
        /// These ids work out to 2023, 2024 and 2025, and they must equal the ids the native
        /// library posts.
        /// </summary>
        private const int WM_SWAN_MESSAGE = WM_USER + 999;
        //UDP0.2.3.2声明接收消息的窗口消息
        private const int WM_SWAN_LOG = WM_USER + 1000;
        //UDP0.2.3.2声明接收服务器组网日志的窗口消息
        private const int WM_SWAN_STATUS = WM_USER + 1001; //UDP0.2.3.2声明服务器状态改变的窗口消息
        /// <summary>
        /// These are not window messages but codes carried in wParam of WM_SWAN_STATUS.
        /// </summary>
        private const int WM_SWANSERVERCHANGE = 100;
        //UDP0.2.3.2声明服务器状态改变的同步消息
        private const int WM_SWANUSERCHANGE = 101;
        //UDP0.2.3.2声明在线用户状态改变的同步消息
        private const int WM_SWANCLIENTCHANGE = 102;
        //UDP0.2.3.2声明客户机状态改变的同步消息

        private System.ComponentModel.IContainer components;

        #region UDPdll接口
        /// <summary>
        /// Entry points of the native library; string arguments are marshalled as ANSI, the
        /// DllImport default.
        /// </summary>
        [DllImport("udpdll.dll")]
        public static extern int initInstance();
        [DllImport("udpdll.dll")]
        public static extern int clearInstance();
        [DllImport("udpdll.dll")]
        public static extern void setRevWindowsHandle(IntPtr hWnd);
        [DllImport("udpdll.dll")]
        public static extern void regToServer(string serverIP, UInt16 port);
        [DllImport("udpdll.dll")]
        public static extern void unRegFromServer(string serverIP, UInt16
       port);
        [DllImport("udpdll.dll")]
        public static extern void sendDataToLiveUser(string data, //消息内容
           int size, //消息长度
           string destIP, //消息接收方IP地址
           UInt16 port, //接收方port
          string destName, //接收用户名。如果该用户在线将数据发送到用户手中，如果该用户
          //不在线，将数据发送给服务器，由服务器转发给用户
          string loginServerIP, //如果接收方不在线，将数据发送给其登录的服务器
          UInt16 loginServerPort //通过此服务器转发的数据
          );
        [DllImport("udpdll.dll")]
        public static extern void sendDataToServer(string data, int size, string destIP,
          UInt16 port);
        [DllImport("udpdll.dll")]
        public static extern void sendDataToClient(string data, int size, string destIP,
          UInt16 port);
        [DllImport("udpdll.dll")]
        public static extern void setLocalAddr(string IP);
        [DllImport("udpdll.dll")]
        public static extern void setLocalName(string Name);
        [DllImport("udpdll.dll")]
        public static extern bool bindPort(UInt16 port);
        [DllImport("udpdll.dll")]
        public static extern UInt16 autoBind(UInt16 start, UInt16 end);
        [DllImport("udpdll.dll")]
        public static extern string getAddrForPeer();
        [DllImport("udpdll.dll")]
        public static extern UInt16 getPortForPeer();
        /// <summary>
        /// Returns a pointer to a contiguous array of PEERINFO records and writes the record count
        /// into num; WndProc walks it record by record.
        /// </summary>
        [DllImport("udpdll.dll")]
        public static extern IntPtr getLiveUserList(ref int num);
        [DllImport("udpdll.dll")]
        public static extern IntPtr getClientList(ref int num);
        [DllImport("udpdll.dll")]
        public static extern IntPtr getServerList(ref int num);
        #endregion
        /*
         * @函数名：getLiveUserList
         * @作用：由C++中得到数据时返回指针指向用户的列表，数据保存在指针指向的区域，返回
         *的是当前在线用户数，将该数据赋给_userList中
         * @函数名：getServerList
         * @作用：由C++中得到数据时返回指针指向服务器的列表，数据保存在指针指向的区域，返回的
         *是当前服务器数，将该数据赋给m_objServerList中
         */
        #region Windows Form Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The form stays 10 by 10 and invisible; it exists only so the native side has a window
        /// handle to post to.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "MessageForm";
            this.Visible = false;
            this.Size = new System.Drawing.Size(10, 10);
        }
        #endregion
        /// <summary>
        /// Counts handled native messages and wraps after exceeding 100, so it stays between 0 and
        /// 100 after each WndProc call.
        /// </summary>
        int recvnum;

        private bool m_bBinded;
        private PEERINFO m_pCurInfo;
        public List<PEERINFO> _userList;
        public List<PEERINFO> m_objServerList;
        public string m_strMyName;
        private UserList _users;
        private Products _products;
        private ServerList _servers;
        private Notify _notify;
        /// <summary>
        /// Latest decoded item; replaced on every AddToList call.
        /// </summary>
        private object _receivedMessage;
        private List<object> _allMessage;

        /// <summary>
        /// The lists and placeholder objects are created first so WndProc never sees null fields.
        /// initInstance runs before setRevWindowsHandle, and reading this.Handle forces the window
        /// handle to exist before it is passed to the native side.
        /// </summary>
        public MessageWindow()
        {
            _products = new Products();
            _users = new UserList();
            _servers = new ServerList();
            _allMessage = new List<object>();
            _notify = new Notify();

            InitializeComponent();
            //UDP状态初始化
            initInstance();
            recvnum = 0;
            m_bBinded = false;
            m_pCurInfo.m_strPeerName = "NULL";
            _userList = new List<PEERINFO>();
            m_objServerList = new List<PEERINFO>();


            setRevWindowsHandle(this.Handle);
        }
        /// <summary>
        /// For data and log messages wParam points to the bytes and lParam holds their count; for
        /// status messages wParam holds a change code. Every message, handled or not, still goes on
        /// to base.WndProc.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message msg)
        {
            IntPtr wParam = msg.WParam;
            IntPtr lParam = msg.LParam;
            switch (msg.Msg)
            {
                case WM_SWAN_MESSAGE://收到消息
                    int nCopyBytes = lParam.ToInt32();
                    if (wParam != IntPtr.Zero && nCopyBytes > 0)
                    {
                        byte[] bytes = new byte[nCopyBytes];
                        // Copies the bytes out of native memory into a managed array before
                        // decoding.
                        Marshal.Copy(wParam, bytes, 0, nCopyBytes);
                        // Decodes with the system default code page.
                        string strReceived = System.Text.Encoding.Default.GetString(bytes);
                        // The payload has the form "TYPE body". For "NOTIFY hello" the type is
                        // "NOTIFY" and the body is " hello", because the substring starts at the
                        // space itself. A payload with no space is counted but produces no item.
                        int iIndex = strReceived.IndexOf(" ");
                        if (iIndex >= 0)
                        {
                            string messageType = strReceived.Substring(0, iIndex).Trim();
                            strReceived = strReceived.Substring(iIndex, strReceived.Length - iIndex);
                            // The comparison is exact and case-sensitive.
                            if (messageType == "PRODUCTS")
                            {
                                // A new object for each message keeps earlier entries in
                                // AllMessage from being changed.
                                _products = new Products() { Product = strReceived };
                                AddToList(_products);
                            }
                            else if (messageType == "NOTIFY")
                            {
                                _notify = new Notify() { NotifyMessage = strReceived };
                                AddToList(_notify);
                            }
                            else if (messageType == "WARNINGSIGNAL")
                            {
                            }
                        }
                    }
                    // Counted even when the pointer is null or the length is zero.
                    recvnum++;
                    break;
                case WM_SWAN_LOG://收到日志消息
                    int nLogBytes = lParam.ToInt32();
                    if (wParam != IntPtr.Zero && nLogBytes > 0)
                    {
                        byte[] logBytes = new byte[nLogBytes];
                        Marshal.Copy(wParam, logBytes, 0, nLogBytes);
                    }

                    recvnum++;
                    break;
                case WM_SWAN_STATUS://状态发生了改变
                    // The change code is compared with WM_SWANSERVERCHANGE and WM_SWANUSERCHANGE.
                    int iChange = wParam.ToInt32();

                    if (iChange == WM_SWANSERVERCHANGE)
                    {
                        //服务器状态发生改变时，需更新服务器列表
                        int nServers = 0;
                        // The native side returns a contiguous array of nServers records plus its count
                        // through the ref argument.
                        IntPtr pServer = getServerList(ref nServers);
                        // A new list each time makes it a full snapshot; a count of zero leaves it
                        // empty and still records and announces the change.
                        m_objServerList = new List<PEERINFO>();
                        // Each record starts Marshal.SizeOf bytes after the previous one, which is
                        // the unmanaged size. For a size s the reads fall at p, p+s, p+2s and so
                        // on.
                        for (int j = 0; j < nServers; j++)
                        {
                            //转成结构体
                            PEERINFO pInfo =
                              (PEERINFO)Marshal.PtrToStructure(pServer, typeof(PEERINFO));
                            //保存该服务器
                            m_objServerList.Add(pInfo);
                            //下一个
                            long temp = pServer.ToInt64();
                            // Using ToInt64 keeps the address from being cut to 32 bits in a
                            // 64-bit process.
                            temp += Marshal.SizeOf(pInfo);
                            pServer = new IntPtr(temp);
                        }
                        //改变服务列表
                        _servers = new ServerList() { Servers = m_objServerList };
                        AddToList(_servers);
                    }
                    else if (iChange == WM_SWANUSERCHANGE)
                    {
                        //用户状态发生了改变时，需更新用户列表状态
                        int nUsers = 0;
                        // The same walk as for servers, using the live-user array and its count.
                        IntPtr pUser = getLiveUserList(ref nUsers);
                        //更新在线用户列表
                        _userList = new List<PEERINFO>();
                        for (int j = 0; j < nUsers; j++)
                        {
                            //转成结构体
                            PEERINFO pInfo =
                              (PEERINFO)Marshal.PtrToStructure(pUser, typeof(PEERINFO));
                            //保存该用户
                            _userList.Add(pInfo);
                            //下一个
                            long temp = pUser.ToInt64();
                            temp += Marshal.SizeOf(pInfo);
                            pUser = new IntPtr(temp);
                        }
                        //改变用户列表
                        _users = new UserList() { Users = _userList };
                        AddToList(_users);
                    }
                    recvnum++;
                    break;
            }

            if (recvnum > 100)
                recvnum = 0;
            base.WndProc(ref msg);
        }
        /// <summary>
        /// Assigning through this setter raises no event; only AddToList announces a change.
        /// </summary>
        public object ReceivedMessage
        {
            get
            {
                return this._receivedMessage;
            }
            set
            {
                this._receivedMessage = value;
            }
        }
        /// <summary>
        /// AddToList appends to whatever list this property currently returns, so replacing the
        /// list through the setter redirects later items to it.
        /// </summary>
        public List<object> AllMessage
        {
            get
            {
                return this._allMessage;
            }
            set
            {
                _allMessage = value;
            }
        }
        /// <summary>
        /// The value is set and appended before the event fires, so handlers see the new
        /// ReceivedMessage already present in AllMessage.
        /// </summary>
        private void AddToList(object message)
        {
            ReceivedMessage = message;
            AllMessage.Add(ReceivedMessage);
            ChangeProperty("ReceivedMessage");
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Handlers run synchronously on the window's thread, inside WndProc.
        /// </summary>
        private void ChangeProperty(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Wraps the data in a MessageBody with no command and hands it to
        /// MessageProcessor.Instance.SendLocal.
        /// </summary>
        private void SendObjectWithoutCommandMessage(object userData)
        {
            MessageBody objMsgBody = new MessageBody();
            objMsgBody.UserData = userData;
            MessageProcessor.Instance.SendLocal(objMsgBody);
        }

        /// <summary>
        /// Does the same as the method above, but also sets the command.
        /// </summary>
        private void SendObjectMessage(object userData, string command)
        {
            MessageBody objMsgBody = new MessageBody();
            objMsgBody.Command = command;
            objMsgBody.UserData = userData;
            MessageProcessor.Instance.SendLocal(objMsgBody);
        }
        /// <summary>
        /// Sends the current ReceivedMessage wrapped in SwanUDPMessageData under the given command.
        /// </summary>
        private void SendStringMessage(string command)
        {
            MessageBody msg = new MessageBody();
            msg.Command = command;
            msg.UserData = new SwanUDPMessageData() { MessageContent = this.ReceivedMessage };
            MessageProcessor.Instance.SendLocal(msg);
        }
    }
    #region 列表类UserList,Products,ServerList,Notify
    /// <summary>
    /// The list of online users read from the native side at one change.
    /// </summary>
    public class UserList
    {
        private List<PEERINFO> _users;
        /// <summary>
        /// Starts with an empty list, so Users is not null unless a caller assigns null.
        /// </summary>
        public UserList()
        {
            _users = new List<PEERINFO>();
        }
        public List<PEERINFO> Users
        {
            get
            {
                return this._users;
            }
            set
            {
                _users = value;
            }
        }
    }
    /// <summary>
    /// The body of one PRODUCTS message.
    /// </summary>
    public class Products
    {
        /// <summary>
        /// Holds the body text after the type word, including its leading space.
        /// </summary>
        private string _product;
        public string Product
        {
            get
            {
                return _product;
            }
            set
            {
                _product = value;
            }
        }
    }    
    /// <summary>
    /// The server list read from the native side at one change.
    /// </summary>
    public class ServerList
    {
        private List<PEERINFO> _servers;
        /// <summary>
        /// Starts with an empty list; WndProc replaces it with the snapshot list.
        /// </summary>
        public ServerList()
        {
            _servers = new List<PEERINFO>();
        }
        public List<PEERINFO> Servers
        {
            set
            {
                this._servers = value;
            }
            get
            {
                return this._servers;
            }
        }
    }
    /// <summary>
    /// The body of one NOTIFY message.
    /// </summary>
    public class Notify
    {
        /// <summary>
        /// Holds the text after "NOTIFY", including its leading space.
        /// </summary>
        private string _notifyMessage;
        public string NotifyMessage
        {
            get
            {
                return _notifyMessage;
            }
            set
            {
                _notifyMessage = value;
            }
        }
    }
    #endregion
}
