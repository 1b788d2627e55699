/*
 * Holds one device's settings as parsed from its JSON reply: UdpBroadcast fills it with
 * JsonConvert.DeserializeObject in both search and configure responses. JSON keys are matched to
 * these property names, and any key a reply omits leaves the default, which is null for strings,
 * zero for ints and false for bools.
 */
using System.Net.Sockets;
using Newtonsoft.Json;

namespace NetConfigUDP
{
    public class DeviceConfiguration
    {
        public string DevID { get; set; }         // 设备ID
        /// <summary>
        /// Search results are deduplicated on this value, so replies that share a MACAddr, or that
        /// both lack one, collapse into a single entry.
        /// </summary>
        public string MACAddr { get; set; }       // MAC地址
        public string DevType { get; set; }       // 设备类型
        public string HardVer { get; set; }       // 硬件版本
        public string SoftVer { get; set; }       // 软件版本
        public bool DHCP { get; set; }            // 自动获取IP
        public string LocalIP { get; set; }       // 本地IP
        public int LocalPort { get; set; }        // 本地端口
        public string NetMask { get; set; }       // 子网掩码
        public string Gateway { get; set; }       // 网关
        public string DNS { get; set; }           // DNS服务器
        public string RemoteHost { get; set; }    // 远程服务器
        public int RemotePort { get; set; }       // 远程服务器端口
        public int Baud { get; set; }             // 波特率
        public int DataBit { get; set; }          // 数据位
        public int StopBit { get; set; }          // 停止位
        public string Parity { get; set; }        // 校验位
        public string Flowctrl { get; set; }      // 流控
        public int ByteTimeout { get; set; }      // 字节超时
        public bool NetHeartBitEnable { get; set; } // 心跳使能
        public string NetHeartBit { get; set; }    // 心跳包内容
        public int NetHeartBitCycle { get; set; }  // 心跳间隔
        public bool SerialHeartBitEnable { get; set; } // 串口心跳使能
        public string SerialHeartBit { get; set; }     // 串口心跳包内容
        public int SerialHeartBitCycle { get; set; }   // 串口心跳间隔
        public int NetIdleReboot { get; set; }    // 网络空闲重启
        public int SerialIdleReboot { get; set; } // 串口空闲重启
        public string WorkMode { get; set; }      // 工作模式
        public string RegPkgOPT { get; set; }     // 添加注册包
        public string RegPkgDefine { get; set; }  // 注册包内容

    }
}
