/*
 * Defines the data the connector exchanges with its callers. PtlGateway holds the connection
 * address and the label table keyed by name, and turns its dotted IP string into the four bytes
 * placed in every outgoing frame. Job carries material data and converts up to six display strings
 * into the display codes that ShowControl sends. PtlLabel derives its Name and Id from its address
 * bytes, which is what ties label names to addresses in the connector's lookups.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PTLUtils;

namespace PTLConnector
{
    public class PtlGateway
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Case-insensitive keys; Connector.InitLabel replaces the whole dictionary.
        /// </summary>
        public Dictionary<string, PtlLabel> Labels { get; set; } = new Dictionary<string, PtlLabel>(StringComparer.OrdinalIgnoreCase);

        public PtlGateway(string ip,int port,string name="",string id="")
        {
            Name = name;
            Id = id;
            Ip = ip;
            Port = port;
        }

        /// <summary>
        /// Returns null for a null or empty Ip, which the command methods turn into an Errors. A
        /// string without exactly four dot-separated segments throws. Each segment goes through
        /// Int32.Parse and then Convert.ToByte, so a non-number throws FormatException and a value
        /// above 255 throws OverflowException.
        /// </summary>
        public byte[] GetIpAddress()
        {
            if (string.IsNullOrEmpty(Ip))
            {
                return null;
            }

            byte[] gatewayAddr = new byte[4];
            //ip验证
            string[] ipAddrSegs = Ip.Split('.');
            if (ipAddrSegs.Length != 4)
            {
                throw new Exception("ip parse exception");
            }

            for (int i = 0; i < ipAddrSegs.Length; i++)
            {
                try
                {
                    gatewayAddr[i] = Convert.ToByte(Int32.Parse(ipAddrSegs[i]));
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return gatewayAddr;
        }
    }

    public class Job
    {
        /// <summary>
        /// 上料位基数物料待显示信息字典
        /// </summary>
        private Dictionary<string, byte> _dataShow = new Dictionary<string, byte>(StringComparer.Ordinal);
        private byte[] _baseLabelAddress = new byte[4];

        public Job()
        {
            for (int i = 0; i <= 9; i++)
            {
                _dataShow.Add(i.ToString(), Convert.ToByte(i));
            }
            _dataShow.Add("A", 10);
            _dataShow.Add("B", 11);
            _dataShow.Add("C", 12);
            _dataShow.Add("D", 13);
            _dataShow.Add("E", 14);
            _dataShow.Add("F", 15);
            _dataShow.Add("G", 6);
            _dataShow.Add("I", 1);
            _dataShow.Add("O", 0);
            _dataShow.Add("S", 5);
            _dataShow.Add("Y", 4);
            _dataShow.Add("Z", 2);
            _dataShow.Add("a", 10);
            _dataShow.Add("b", 11);
            _dataShow.Add("c", 12);
            _dataShow.Add("d", 13);
            _dataShow.Add("e", 14);
            _dataShow.Add("f", 15);
            _dataShow.Add("g", 9);
            _dataShow.Add("i", 1);
            _dataShow.Add("o", 0);
            _dataShow.Add("s", 5);
            _dataShow.Add("y", 4);
            _dataShow.Add("z", 2);
            _dataShow.Add("r", 16);
            _dataShow.Add("-", 17);
            _dataShow.Add("Full", 18);
            _dataShow.Add("Null", 19);
            _dataShow.Add(" ", 19);
        }

        public byte[] BaseLabelAddress
        {
            get
            {
                return _baseLabelAddress;
            }
            set
            {
                _baseLabelAddress = value;
            }
        }

        /// <summary>
        /// 上料位基数物料待显示信息字符串
        /// </summary>
        public string[] DataToShow { get; set; }
        /// <summary>
        /// 上料位
        /// </summary>
        public string BaseLabelAddressStr { get; set; }
        /// <summary>
        /// 第几通
        /// </summary>
        public int JobOrder { get; set; }
        /// <summary>
        /// 得料数量
        /// </summary>
        public int MaterialCount { get; set; }

        /// <summary>
        /// 数据转换为字符串用于日志输出
        /// </summary>
        /// <returns></returns>
        public string DataToShowStr()
        {
            StringBuilder result = new StringBuilder();
            // Yields an empty string when DataToShow is null.
            if (DataToShow != null)
            {
                foreach (string item in DataToShow)
                {
                    result.Append(item);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// 将显示字符数组转换为待显示字节给PTL使用
        /// </summary>
        /// <returns></returns>
        public byte[] GetDataToShow()
        {
            // Every position starts at 19; only the first six strings are used, and strings
            // missing from the table also give 19. For {"1","-","x"} the result is 1, 17, 19, 19,
            // 19, 19. DataToShow must not be null.
            byte[] result = new byte[] { 19, 19, 19, 19, 19, 19 };
            for (int i = 0; i < DataToShow.Length && i < 6; i++)
            {
                if (_dataShow.ContainsKey(DataToShow[i]))
                {
                    result[i] = _dataShow[DataToShow[i]];
                }
                else
                {
                    result[i] = 19;    //未找到对应字符，该位不显示
                }
            }
            return result;
        }
    }

    public class PtlLabel
    {
        private byte[] _address;

        public PtlLabel() { }
        public string Name { get; set; }
        public string Id { get; set; }
        public byte[] Address
        {
            get
            {
                return _address;
            }
            set
            {
                _address = value;
                // Setting Address overwrites Name and Id with the same formatted string, so a Name
                // set earlier is lost; InitLabel keys its table by this Name.
                Name = Id = Utils.ByteToString_Order(value);
            }
        }
        public byte Status { get; set; }
        /// <summary>
        /// Filled by the connector from the user data of a JIT error entry.
        /// </summary>
        public byte[] ErrorCode { get; set; }
    }

    class PtlMessageHandle
    {
        public PtlMessageHandle()
        {            
        }

    }
}
