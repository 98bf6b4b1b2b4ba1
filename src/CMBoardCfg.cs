/*
 * Plain data classes for a main control board: XML-serializable LED and GPIO pin settings,
 * board-wide system and user settings, and runtime status holders. The system settings name the
 * BCD input pins as strings, while the BCD status keeps GPIO config objects for the same six
 * roles. Each GPIO status pairs a requested value with an actual value and that pin's config.
 * Apart from default values and one derived ID, the classes hold no logic.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Xml.Serialization;
using System.Device.Gpio;
using UniLib.DataDef;

namespace UniLib.Modules
{
    /// <summary>
    /// One LED entry, stored as XML attributes. Unset attributes keep the defaults: priority 1,
    /// colour string "000000", no reversal, no blinking and a BlinkMs of 500.
    /// </summary>
    public class CMBoardLedCfg
    {
        /// <summary>
        /// 光线的类型
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; } = "";
        /// <summary>
        /// 光线的优先级
        /// </summary>
        [XmlAttribute("Priority")]
        public int Priority { get; set; } = 1;
        /// <summary>
        /// 光线的颜色
        /// </summary>
        [XmlAttribute("RGB")]
        public string RGB { get; set; } = "000000";
        /// <summary>
        /// 是否反向
        /// </summary>
        [XmlAttribute("IsReverse")]
        public bool IsReverse { get; set; } = false;
        /// <summary>
        /// 是否闪烁
        /// </summary>
        [XmlAttribute("IsBlink")]
        public bool IsBlink { get; set; } = false;
        /// <summary>
        /// 闪烁频率
        /// </summary>
        [XmlAttribute("BlinkMs")]
        public int BlinkMs { get; set; } = 500;
    }
    public class CMBoardLedSatus
    {
        public string ID { get; set; } = "";
    }
    /// <summary>
    /// Each field holds a pin name string. CMBoardBCDStatus has a field of the same name for each
    /// role, typed as CMBoardGPIOCfg.
    /// </summary>
    public class CMBoardBCDCfg
    {
        public string Name = "BCD";
        public string BitON = "BCD10In";
        public string Bit0 = "BCDIn_0";
        public string Bit1 = "BCDIn_1";
        public string Bit2 = "BCDIn_2";
        public string Bit3 = "BCDIn_3";
        public string BitStep = "Relay_2_Step";
    }
    /// <summary>
    /// The fields start out null and stay that way until something assigns a pin config to them.
    /// </summary>
    public class CMBoardBCDStatus
    {
        public CMBoardGPIOCfg BitON;
        public CMBoardGPIOCfg Bit0;
        public CMBoardGPIOCfg Bit1;
        public CMBoardGPIOCfg Bit2;
        public CMBoardGPIOCfg Bit3;
        public CMBoardGPIOCfg BitStep;
    }
    public class CMBoardGPIOCfg
    {
        /// <summary>
        /// ID is computed, so it has no setter and is left out of the XML. It is I2CIndex * 256 +
        /// Addr; for example, I2CIndex 1 and Addr 32 give 288. Two pins get different IDs only
        /// while Addr stays within 0 to 255, and pins that share an I2CIndex and Addr also share an
        /// ID whatever their BitIndex.
        /// </summary>
        [XmlIgnore]
        public int ID { get { return (I2CIndex * 256 + Addr); } }
        /// <summary>
        /// I2C的序号
        /// </summary>
        [XmlAttribute("I2CIndex")]
        public int I2CIndex { get; set; }

        /// <summary>
        /// 地址
        /// </summary>
        [XmlAttribute("Addr")]
        public int Addr { get; set; }

        /// <summary>
        /// IO的位号
        /// </summary>
        [XmlAttribute("BitIndex")]
        public int BitIndex { get; set; } = 0;
        /// <summary>
        /// IO的名称
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; } = "";
        /// <summary>
        /// 输入输出方式
        /// </summary>
        [XmlAttribute("PinMode")]
        public PinMode PinMode { get; set; } = PinMode.Output;
        /// <summary>
        /// 默认值
        /// </summary>
        [XmlAttribute("DefValue")]
        public bool DefValue { get; set; } = false;
        /// <summary>
        /// 是否反向
        /// </summary>
        [XmlAttribute("IsReverse")]
        public bool IsReverse { get; set; } = false;
        /// <summary>
        /// 是否脉冲
        /// </summary>
        [XmlAttribute("IsPulse")]
        public bool IsPulse { get; set; } = false;
        [XmlAttribute("OptOutName")]
        public string OptOutName { get; set; } = "";
        /// <summary>
        /// 脉冲时间
        /// </summary>
        [XmlAttribute("PulseTime")]
        public int PulseTime { get; set; } = 100;
        /// <summary>
        /// 绑定的控制名称，按钮或指示灯
        /// </summary>
        [XmlAttribute("BindName")]
        public string BindName { get; set; } = "";
        /// <summary>
        /// 注释
        /// </summary>
        [XmlAttribute("Comment")]
        public string Comment { get; set; } = "";
    }
    /// <summary>
    /// SetValue is the value that was requested and ActValue is the value that was actually read,
    /// so the two can differ.
    /// </summary>
    public class CMBoardGPIOStatus
    {
        public bool SetValue { get; set; }  //设置的值
        public bool ActValue { get; set; }  //真实的值
        public CMBoardGPIOCfg Cfg { get; set; }
    }
    public class CMBoardSysCfg
    {
        public uint ModuleId = 0;              //模块ID
        public string Name = "主控板";              //主控板
        public CMBoardBCDCfg BCD = new CMBoardBCDCfg();
        /// <summary>
        /// Every list starts empty rather than null, so code that adds to or loops over these lists
        /// on a newly built object needs no null check.
        /// </summary>
        public List<ClientCmd> CmdList = new List<ClientCmd>();
        public List<ClientCmd> InitCmds = new List<ClientCmd>();
        public List<MtdItem> MtdList = new List<MtdItem>();
        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();   
        public List<CMBoardGPIOCfg> GPIOList = new List<CMBoardGPIOCfg>();
        public List<CMBoardLedCfg> LedList = new List<CMBoardLedCfg>();
        public List<int> I2CAddresses = new List<int>();
        public CMBoardSysCfg()
        {
        }
    }
    public class CMBoardUsrCfg
    {
        /// <summary>
        /// The two scan intervals default to 100 and 50. Their unit is not stated here.
        /// </summary>
        public int KeyScanTime = 100;
        public int DataScanTime = 50;
        public bool LedValid { get; set; } = true;
        public bool IsRTCError { get; set; } = true;
    }
    /// <summary>
    /// Holds the upgrade state together with per-LED and per-GPIO status. All three collections
    /// start empty, and the BCD status starts with null pin configs.
    /// </summary>
    public class CMBoardStatus
    {
        public bool IsUpdating;
        public UpgradeInfo Info = new UpgradeInfo();
        public List<CMBoardLedSatus> LedList = new List<CMBoardLedSatus>();
        public List<CMBoardGPIOStatus> GPIOList = new List<CMBoardGPIOStatus>();
        public CMBoardBCDStatus BCD = new CMBoardBCDStatus();
    }
}
