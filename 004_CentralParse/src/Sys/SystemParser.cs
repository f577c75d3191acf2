/*
 * Parses incoming system frames and builds outgoing command frames, reporting every result through
 * events rather than return values. Parse keeps only frames addressed to the platform address or
 * the all-zero address, not sent by the platform itself, and carrying a listed function code, then
 * hands them to _parseSlaveReplyFrame. That method answers heartbeats and time requests by raising
 * SystemSc with new ScSystemCmd frames, decodes 0x51 status records into DeviceModel entries
 * cached in _deviceDict, and forwards 0x66 JSON through D2SJson. Control turns control requests
 * into 0x52 frames, and _allImeis and _deviceDict only ever gain entries in this class.
 */
using CentralParse.Constant;
using CentralParse.CustomEventArgs;
using CentralParse.Helper;
using CentralParse.ISys;
using static CentralParse.Model.MQTTJsonModels;
using LogSaver;
using MySql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CentralParse.Sys
{
    /// <summary>
    /// 管控系统协议解析器
    /// </summary>
    internal class SystemParser : ISystemParser
    {
        /// <summary>
        /// 单设备数据字节数目
        /// </summary>
        private const int SINGLE_DATA_BYTE_LEN = 30;

        /// <summary>
        /// 状态控制变量
        /// </summary>
        private bool _isStarted = false;

        /// <summary>
        /// S2C数据源事件
        /// </summary>
        public event EventHandler<SystemScEventArgs> SystemSc;

        /// <summary>
        /// 实时数据事件
        /// </summary>
        public event EventHandler<DataUpdateEventArgs> DataUpdate;

        /// <summary>
        /// 批量数据事件
        /// </summary>
        public event EventHandler<DatasUpdateEventArgs> DatasUpdate;

        /// <summary>
        /// 设备在离线事件
        /// </summary>
        public event EventHandler<DevStatusUpdateEventArgs> DevStatusUpdate;

        /// <summary>
        /// 添加新GPRS事件
        /// </summary>
        public event EventHandler<CreateGPRSEventArgs> CreateGPRS;

        /// <summary>
        /// Json数据下发事件
        /// </summary>
        public event EventHandler<D2SJsonEventArgs> D2SJson;

        /// <summary>
        /// 解析器运行状态
        /// </summary>
        public bool IsStarted => _isStarted;

        /// <summary>
        /// Function codes Parse lets through; a frame with any other code is dropped before
        /// dispatch. 0x56 and 0x57 pass this filter, but the dispatch switch takes no action for
        /// them.
        /// </summary>
        private List<byte> _allFuncCodes = new List<byte>();
        //设备列表，用于暂存待发送给设备的数据
        private Dictionary<string, DeviceModel> _deviceDict = new Dictionary<string, DeviceModel>();
        //已定连接时的GPRS数目缓冲
        private List<string> _allImeis = new List<string>();


        /// <summary>
        /// Registers the seven accepted codes; their order does not matter because the list is only
        /// searched with Contains.
        /// </summary>
        public SystemParser()
        {
            _allFuncCodes.Add(0x50);//心跳
            _allFuncCodes.Add(0x51);//设备状态数据
            _allFuncCodes.Add(0x52);//控制命令
            _allFuncCodes.Add(0x56);//远程升级文件信息
            _allFuncCodes.Add(0x57);//升级数据查询
            _allFuncCodes.Add(0x5F);//对时
            _allFuncCodes.Add(0x66);//JSON数据转发
        }

        /// <summary>
        /// 解析入口
        /// </summary>
        public void Parse(ISystemFrame systemFrame)
        {
            // The flag only records that a frame has arrived; nothing in this class reads it apart
            // from IsStarted.
            if (!_isStarted)
            {
                _isStarted = true;
            }
            // Frames for any other target address are ignored without a log entry.
            if ((systemFrame.AimAddress == CommonConst.PC_MAC) || (systemFrame.AimAddress == "00000000000000"))
            {
                //本平台下发的命令，不处理
                if (systemFrame.SourceAddress == CommonConst.PC_MAC)
                {
                    // Drops frames whose source is the platform's own address, so the parser never
                    // answers its own commands.
                    return;
                }
                // An unlisted function code ends processing here, before any state is changed.
                if (!_allFuncCodes.Contains(systemFrame.FuncCode)) { return; }
                _parseSlaveReplyFrame(systemFrame);
            }
            
        }
        #region 控制命令属性区域

        /// <summary>
        /// 存储一个主机所管理的设备按照机器码解析得到的设备mask数据
        /// </summary>
        public class MaskModel
        {
            /*
            系统MASK，地址域需要用到，系统要求采用掩码方式对系统内所有设备进行管理，
            每个主机ID（共128个）对应一个 64字节的 MASK，
            00000P8 P7 P6 P5 P4 P3 P2 P1
            |_____| |_____| ...… |__________________ | _____| 
            （P1~P8）（P1~P8）（P57~P64）
            采用 8 位对设备进行管理，1表示被选中控制，0 未选中
            */
            /// <summary>
            /// 端口号
            /// </summary>
            public int Port { get; set; }
            /// <summary>
            /// 主机号
            /// </summary>
            public int Sys { get; set; }
            /// <summary>
            /// 被点选控制的设备数
            /// </summary>
            public byte[] Devices { get; set; }

            /// <summary>
            /// Devices holds 64 / 8 = 8 bytes, one bit per device: the 0-based device n sits in
            /// byte n / 8 at bit n % 8.
            /// </summary>
            public MaskModel(int p, int s)
            {
                this.Port = p;
                this.Sys = s;
                this.Devices = new byte[64 / 8];
            }
        }
        #endregion
        /// <summary>
        /// Builds one or more 0x52 command frames for each port/host group and raises SystemSc for
        /// each. Any exception is logged, and bad input produces no frames.
        /// </summary>
        public void Control(SystemControl systemControl)
        {
            // The try covers the whole build, so an exception stops all remaining frames and is
            // only logged.
            try
            {
                // A null Controls or Codes list throws here, and the catch below logs it.
                if (systemControl.Controls.Count <= 0) { return; }
                // An empty Codes list also returns early, so no frame is raised.
                if (systemControl.Codes.Count <= 0) { return; }
                //将每个主机的管控的设备，整理成MaskModel
                string sAddress = "";
                // One MaskModel per distinct (port, host) pair; each pair later yields its own
                // frames.
                List<MaskModel> maskModels = new List<MaskModel>();
                foreach (string item in systemControl.Codes)
                {
                    // A code is expected as four or more "-"-separated fields: an address followed
                    // by 1-based port, host and device numbers; codes with fewer fields or
                    // non-integer numbers are skipped.
                    string[] addStrs = item.Split("-");//兼顾格式问题
                    /* 4G模块IMEI + 端口号 + 主机号 + 设备9号
                     * 注：后面三个数字从1开始
                     */
                    if (addStrs.Length >= 4)
                    {
                        // Overwritten by every code that has four or more fields, so all frames
                        // built below target the address from the last such code.
                        sAddress = addStrs[0];
                        int port_num, sys_num, dev_num;
                        if (int.TryParse(addStrs[1], out port_num) &&
                            int.TryParse(addStrs[2], out sys_num) &&
                            int.TryParse(addStrs[3], out dev_num))
                        {
                            // Converts to 0-based: "X-2-3-10" gives port 1, host 2, device 9.
                            port_num -= 1;
                            sys_num -= 1;
                            dev_num -= 1;
                            // Only upper bounds are checked: 8 ports fit one byte of bits, 16
                            // hosts fit two bytes, and 64 devices fit the 8-byte mask.
                            if ((port_num < 8) && (sys_num < 16) && (dev_num < 64))
                            {
                                // Codes for the same port and host share one mask; repeating a
                                // device just sets the same bit again.
                                MaskModel maskModel = maskModels.Where(x =>
                                x.Port.Equals(port_num) && x.Sys.Equals(sys_num)).FirstOrDefault();
                                if (maskModel == null)
                                {
                                    maskModel = new MaskModel(port_num, sys_num);
                                    maskModels.Add(maskModel);
                                }

                                // Example: device 9 gives div 1 and mod 1, so Devices[1] gains
                                // 0x02.
                                uint div = (uint)(dev_num / 8);
                                int mod = dev_num % 8;
                                byte temp = maskModel.Devices[div];
                                maskModel.Devices[div] = (byte)(temp | (1 << mod));
                            }
                        }
                    }
                }
                // Each mask group gets its own header and mask bytes; the control bytes after them
                // are filled below.
                foreach (MaskModel maskModel in maskModels)
                {
                    byte[] cmdBytes;
                    int pos = 0;
                    // A null or empty Type means "s"; any other value, not only a specific one,
                    // selects the 37-byte multi-field layout.
                    string controlType = "s";
                    if((systemControl.Type != null)&&(systemControl.Type != ""))
                    {
                        controlType = systemControl.Type;
                    }
                    if (controlType.Equals("s"))
                    {
                        // 16 bytes: a 2-byte header whose second byte, 14, counts the bytes after
                        // it, then 1 port byte, 2 host bytes, 8 mask bytes and one 3-byte control.
                        cmdBytes = new byte[16];
                        cmdBytes[pos++] = 0x00;
                        cmdBytes[pos++] = 14;
                    }
                    else
                    {
                        // 37 bytes: the same 13-byte header and mask, followed by a 24-byte area
                        // holding every control field; 35 counts the bytes after the header.
                        cmdBytes = new byte[37];
                        cmdBytes[pos++] = 0x00;
                        cmdBytes[pos++] = 35;
                    }
                    // Port 1 (0-based) gives 0x02.
                    cmdBytes[pos++] = (byte)(1 << maskModel.Port);
                    // Hosts 8 to 15 set a bit in the first host byte and hosts 0 to 7 in the
                    // second: host 10 gives 0x04, 0x00 and host 2 gives 0x00, 0x04.
                    if (maskModel.Sys >= 8)
                    {
                        cmdBytes[pos++] = (byte)(1 << (maskModel.Sys - 8));
                        cmdBytes[pos++] = 0x00;
                    }
                    else
                    {
                        cmdBytes[pos++] = 0x00;
                        cmdBytes[pos++] = (byte)(1 << (maskModel.Sys));
                    }
                    //设备数组是从64位到1位
                    foreach (byte item in maskModel.Devices.Reverse<byte>())
                    {
                        cmdBytes[pos++] = item;
                    }
                    
                    if (controlType.Equals("s"))
                    {
                        // Offset 13 in the 16-byte frame; each control rewrites the same 3 bytes
                        // of the same array, so handlers see a control's bytes only during their
                        // own SystemSc call, after which the next control overwrites them.
                        int deviceStartPos = pos;
                        foreach (string item in systemControl.Controls)
                        {
                            //设备大约为一秒执行一次控制
                            pos = deviceStartPos;
                            // A control is "Name:value"; fewer than two parts or a non-integer
                            // value skips it without a frame.
                            string[] items = item.Split(":");
                            int ctlNum;
                            if (items.Length >= 2 && int.TryParse(items[1], out ctlNum))
                            {
                                // Each case writes an id byte followed by a 16-bit big-endian
                                // value. On/off controls turn any non-zero value into 1, while
                                // Mode, WindLevel and AirMode keep only the low 8 bits.
                                switch (items[0])
                                {
                                    case "Switch":
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    case "Mode":
                                        cmdBytes[pos++] = 0x01;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)(ctlNum & 0xFF);
                                        break;
                                    case "WindLevel":
                                        cmdBytes[pos++] = 0x02;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)(ctlNum & 0xFF);
                                        break;
                                    case "Swing":
                                        cmdBytes[pos++] = 0x03;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    case "AirMode":
                                        cmdBytes[pos++] = 0x04;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)(ctlNum & 0xFF);
                                        break;
                                    case "Colatorium":
                                        cmdBytes[pos++] = 0x05;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    case "Sleep":
                                        cmdBytes[pos++] = 0x06;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    case "Heater":
                                        cmdBytes[pos++] = 0x07;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    case "Health":
                                        cmdBytes[pos++] = 0x08;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    // Sends the full 16 bits, so 260 becomes 0x09, 0x01, 0x04.
                                    case "SetTem":
                                        cmdBytes[pos++] = 0x09;
                                        cmdBytes[pos++] = (byte)((ctlNum >> 8) & 0xFF);
                                        cmdBytes[pos++] = (byte)(ctlNum & 0xFF);
                                        break;
                                    // All lock controls share id 0x0A and set a single bit:
                                    // WindLevelLock bit 0, SwitchLock bit 1, ModeLock bit 2,
                                    // SetTemLock bit 3 and EeLock bit 4. Each of these frames
                                    // carries zeros in the other lock bits.
                                    case "WindLevelLock":
                                        cmdBytes[pos++] = 0x0A;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)(ctlNum & 0x0001);
                                        break;
                                    case "SwitchLock":
                                        cmdBytes[pos++] = 0x0A;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)((ctlNum & 0x0001) << 1);
                                        break;

                                    case "ModeLock":
                                        cmdBytes[pos++] = 0x0A;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)((ctlNum & 0x0001) << 2);
                                        break;

                                    case "SetTemLock":
                                        cmdBytes[pos++] = 0x0A;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)((ctlNum & 0x0001) << 3);
                                        break;

                                    case "EeLock":
                                        cmdBytes[pos++] = 0x0A;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)((ctlNum & 0x0001) << 4);
                                        break;
                                    // Sends the whole 16-bit lock word, so several lock bits can
                                    // be set in one frame.
                                    case "AllLock":
                                        cmdBytes[pos++] = 0x0A;
                                        cmdBytes[pos++] = (byte)((ctlNum >> 8) & 0xFF);
                                        cmdBytes[pos++] = (byte)(ctlNum & 0xFF);
                                        break;
                                    case "Clean":
                                        cmdBytes[pos++] = 0x0B;
                                        cmdBytes[pos++] = 0x00;
                                        cmdBytes[pos++] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    // An unknown name produces no frame.
                                    default: continue;
                                }
                                //单大颗粒命令制作完成
                                var dataFrame = new ScSystemCmd(0x52,
                                CommonConst.PC_MAC, sAddress, cmdBytes, DateTime.Now, systemControl.Imei);
                                // Raised once per recognised control per mask group: 2 groups and
                                // 3 controls give 6 frames.
                                SystemSc?.Invoke(this, new SystemScEventArgs(dataFrame));
                            }
                        }
                    }
                    //多小颗粒控制命令制作
                    else
                    {
                        // All controls are merged into one frame. Each field has a fixed 2-byte
                        // slot from offset 13: Switch +0, Mode +2, WindLevel +4, Swing +6, AirMode
                        // +8, Colatorium +10, Sleep +12, Heater +14, Health +16, SetTem +18, lock
                        // word +20, Clean +22. Fields that are not named stay zero, a repeated
                        // name keeps its last value, and unknown names are ignored.
                        foreach (string item in systemControl.Controls)
                        {
                            string[] items = item.Split(":");
                            int ctlNum;
                            if (items.Length >= 2 && int.TryParse(items[1], out ctlNum))
                            {
                                switch (items[0])
                                {
                                    case "Switch":
                                        cmdBytes[pos] = 0x00;
                                        cmdBytes[pos + 1] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    case "Mode":
                                        cmdBytes[pos + 2] = 0x00;
                                        cmdBytes[pos + 3] = (byte)(ctlNum & 0xFF);
                                        break;
                                    case "WindLevel":
                                        cmdBytes[pos + 4] = 0x00;
                                        cmdBytes[pos + 5] = (byte)(ctlNum & 0xFF);
                                        break;
                                    case "Swing":
                                        cmdBytes[pos + 6] = 0x00;
                                        cmdBytes[pos + 7] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    case "AirMode":
                                        cmdBytes[pos + 8] = 0x00;
                                        cmdBytes[pos + 9] = (byte)(ctlNum & 0xFF);
                                        break;
                                    case "Colatorium":
                                        cmdBytes[pos + 10] = 0x00;
                                        cmdBytes[pos + 11] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    case "Sleep":
                                        cmdBytes[pos + 12] = 0x00;
                                        cmdBytes[pos + 13] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    case "Heater":
                                        cmdBytes[pos + 14] = 0x00;
                                        cmdBytes[pos + 15] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    case "Health":
                                        cmdBytes[pos + 16] = 0x00;
                                        cmdBytes[pos + 17] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    case "SetTem":
                                        cmdBytes[pos + 18] = (byte)((ctlNum >> 8) & 0xFF);
                                        cmdBytes[pos + 19] = (byte)(ctlNum & 0xFF);
                                        break;
                                    case "WindLevelLock":
                                        // Read-modify-write on the low lock byte, so lock controls
                                        // combine: SwitchLock:1 then ModeLock:1 gives 0x06.
                                        // AllLock replaces both bytes, so lock bits set before it
                                        // are lost and those set after it are merged into its
                                        // value.
                                        cmdBytes[pos + 21] = (byte)((cmdBytes[pos + 21] & 0xFE) | (ctlNum & 0x0001));
                                        break;
                                    case "SwitchLock":
                                        cmdBytes[pos + 21] = (byte)((cmdBytes[pos + 21] & 0xFD) | ((ctlNum & 0x0001) << 1));
                                        break;

                                    case "ModeLock":
                                        cmdBytes[pos + 21] = (byte)((cmdBytes[pos + 21] & 0xFB) | ((ctlNum & 0x0001) << 2));
                                        break;

                                    case "SetTemLock":
                                        cmdBytes[pos + 21] = (byte)((cmdBytes[pos + 21] & 0xF7) | ((ctlNum & 0x0001) << 3));
                                        break;

                                    case "EeLock":
                                        cmdBytes[pos + 21] = (byte)((cmdBytes[pos + 21] & 0xEF) | ((ctlNum & 0x0001) << 4));
                                        break;
                                    case "AllLock":
                                        cmdBytes[pos + 20] = (byte)((ctlNum >> 8) & 0xFF);
                                        cmdBytes[pos + 21] = (byte)(ctlNum & 0xFF);
                                        break;
                                    case "Clean":
                                        cmdBytes[pos + 22] = 0x00;
                                        cmdBytes[pos + 23] = (byte)((ctlNum == 0) ? 0 : 1);
                                        break;
                                    default: break;
                                }
                            }
                        }
                        //单240颗粒命令制作完成
                        var dataFrame = new ScSystemCmd(0x52,
                        CommonConst.PC_MAC, sAddress, cmdBytes, DateTime.Now, systemControl.Imei);
                        // Exactly one frame per mask group, even when no control was recognised,
                        // in which case every field byte is zero.
                        SystemSc?.Invoke(this, new SystemScEventArgs(dataFrame));

                    }
                    
                }
            }
            catch(Exception ex) { LogTxtSaver.GetInstance().Save("[Control Error]" + ex.Message, DateTime.Now); }
            
        }

        /// <summary>
        /// 南向主机回应帧的处理
        /// </summary>
        /// <param name="replyFrame"></param>
        private void _parseSlaveReplyFrame(ISystemFrame replyFrame)
        {
            // Handles frames that Parse has already filtered; replies go back to the sender's
            // source address and IMEI.
            string imei = replyFrame.Imei;
            string sourceAddress = replyFrame.SourceAddress;
            switch (replyFrame.FuncCode)
            {
                case 0x50:
                    /*南向主机心跳包*/
                    if (!_allImeis.Contains(imei))
                    {
                        _allImeis.Add(imei);
                        //添加GPRS记录
                        MySqlHelper.SaveGPRS(imei, sourceAddress, null);
                        CreateGPRS?.Invoke(this, new CreateGPRSEventArgs(imei, sourceAddress));

                    }
                    // The platform address is converted to bytes and reversed, so systemAddress[0]
                    // is the last byte of the hex string. With fewer than 7 bytes, no heartbeat
                    // reply is sent.
                    byte[] systemAddress = CommonHelper.HexStringToByteArray(CommonConst.PC_MAC).Reverse().ToArray();
                    //检查系统机器码是否正确
                    if (systemAddress.Length < 7)
                    {
                        break;
                    }
                    // Weighted sum with weights 2, 4, 9, 7, 6, 3 and 7 (total 38); the largest
                    // possible value, 38 × 255 = 9690, fits in two bytes. If all seven bytes are
                    // 1, the sum is 38 and the reply data is 0x00, 0x26.
                    int sMask = (systemAddress[0] * 2) + (systemAddress[1] * 4) + (systemAddress[2] * 9) + (systemAddress[3] * 7)
                        + (systemAddress[4] * 6) + (systemAddress[5] * 3) + (systemAddress[6] * 7);
                    byte[] sBytes = new byte[] { (byte)((sMask >> 8) & 0xFF), (byte)(sMask & 0xFF) };
                    //向主机返回确认帧
                    ScSystemCmd systemControlCmd = new ScSystemCmd(0x50,
                        CommonConst.PC_MAC, replyFrame.SourceAddress, sBytes, DateTime.Now, replyFrame.Imei);
                    // The heartbeat reply reuses function code 0x50 and sends only the two sum
                    // bytes.
                    SystemSc?.Invoke(this, new SystemScEventArgs(systemControlCmd));
                    break;
                case 0x51:
                    /*系统状态数据帧*/
                    byte[] dataByte = replyFrame.DataBytes.Skip(5).ToArray();
                    DateTime now = DateTime.Now;
                    int recordCount = dataByte.Length / SINGLE_DATA_BYTE_LEN;
                    if (recordCount <= 0) { break; }
                    for (int i = 0; i < recordCount; i++)
                    {
                        byte[] record = dataByte.Skip(i * SINGLE_DATA_BYTE_LEN).Take(SINGLE_DATA_BYTE_LEN).ToArray();
                        string sh_addr = replyFrame.SourceAddress;
                        // Byte 0 holds the port in its high nibble and the host in its low nibble,
                        // and byte 1 holds the device, all made 1-based: 0x12, 0x09 gives port 2,
                        // host 3, device 10.
                        int port_addr = ((record[0] >> 4) & 0x0F) + 1;
                        int sys_addr = (record[0] & 0x0F) + 1;
                        int dev_addr = (record[1] & 0xFF) + 1;
                        // A record with a port or host above 4 is logged together with the whole
                        // frame's data in hex and skipped; the other records in the frame are
                        // still processed.
                        if ((port_addr > 4) || (sys_addr > 4))
                        {
                            string errStr = _byteToHexStr(replyFrame.DataBytes.ToArray());
                            LogTxtSaver.GetInstance().Save("[Error Data]" + errStr, DateTime.Now);
                            continue;
                        }
                        // The ID uses the same "address-port-host-device" shape, with 1-based
                        // numbers, that Control parses from its codes.
                        string devId = sh_addr + "-" + port_addr.ToString() + "-" + sys_addr.ToString() + "-" + dev_addr.ToString();
                        //添加ID记录
                        if (!_deviceDict.ContainsKey(devId))
                        {
                            // A new device is cached and saved to the database once; later records
                            // for the same ID only update the cached model.
                            _deviceDict.Add(devId, new DeviceModel()
                            {
                                ID = devId,
                                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                Data = new DeviceModel.DeviceData()
                            });
                            //数据库保存设备信息
                            MySqlHelper.SaveDevices(devId, sh_addr, port_addr, sys_addr, dev_addr);
                        }
                        // UpdateData changes the cached model in place and returns its JSON, which
                        // DataUpdate carries.
                        string devState = _deviceDict[devId].UpdateData(record, now);
                        // Status is 0 when the device-present bit is clear, 2 when it is present
                        // but the offline bit is set, and 1 otherwise.
                        DevStatusUpdate?.Invoke(this, new DevStatusUpdateEventArgs(devId,
                            _deviceDict[devId].Data.IsExist ? (_deviceDict[devId].Data.Offline ? 2 : 1) : 0));
                        DataUpdate?.Invoke(this, new DataUpdateEventArgs(devId, devState));
                    }
                    break;
                case 0x52:
                    /*Ack for控制命令*/
                    byte status = replyFrame.DataBytes[0];
                    // A status byte of 0 is logged as success and any other value as failed;
                    // nothing else is done with the acknowledgement.
                    LogTxtSaver.GetInstance().Save($"{imei} control {(status==0?"success":"failed")}!", DateTime.Now);
                    break;
                case 0x5F:
                    /*对时命令*/
                    var nowtime = DateTime.Now;
                    // Six bytes of local time: years since 1970, month counted from 0 (March is
                    // 2), then day, hour, minute and second.
                    byte[] refTime = new byte[]
                    {
                        (byte)(nowtime.Year - 1970),
                        (byte)(nowtime.Month - 1),
                        (byte)nowtime.Day,
                        (byte)nowtime.Hour,
                        (byte)nowtime.Minute,
                        (byte)nowtime.Second
                    };
                    ScSystemCmd timeCmd = new ScSystemCmd(0x5F,
                        CommonConst.PC_MAC, replyFrame.SourceAddress, refTime, DateTime.Now, replyFrame.Imei);
                    SystemSc?.Invoke(this, new SystemScEventArgs(timeCmd));
                    break;
                case 0x66:
                    /*json转发*/
                    var jsonBytes = replyFrame.DataBytes.ToArray();
                    string dataStr = "";
                    for (int i = 0; i < jsonBytes.Length; i++)
                    {
                        if (jsonBytes[i] == 0x00)
                        {
                            dataStr = CommonHelper.ByteArrayToASCIIString(jsonBytes.Take(i).ToArray());
                            break;
                        }
                    }
                    if(dataStr.Length <= 0) { break; }
                    // Deserialisation errors are swallowed; the event is raised only when both t
                    // and result are non-null.
                    try
                    {
                        D2SJsonModel fromComJson = JsonHelper.DeserializeJsonToObject<D2SJsonModel>(dataStr);
                        if (fromComJson.t != null && fromComJson.result != null)
                        {
                            D2SJson?.Invoke(this, new D2SJsonEventArgs(replyFrame.Imei, fromComJson));
                        }
                    }
                    catch
                    {

                    }
                    break;
                // Upgrade codes pass Parse's filter but produce no reply or event.
                case 0x56:
                    /*远程升级命令*/
                    break;
                case 0x57:
                    /*升级数据查询*/
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 终止，并执行资源清理工作
        /// 设备需要等待从系统获取的数据
        /// </summary>
        public void Close(DateTime time)
        {
            // Only clears the flag; _deviceDict and _allImeis keep their contents, and the next
            // Parse sets the flag again.
            if (_isStarted)
            {
                _isStarted = false;
            }
        }
        /// <summary>
        /// Two lowercase hex digits per byte with no separator, so {0x1A, 0x05} gives "1a05"; null
        /// gives "".
        /// </summary>
        private string _byteToHexStr(byte[] bytes)
        {
            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    returnStr += bytes[i].ToString("x2");
                }
            }
            return returnStr;
        }

        

        #region 设备数据处理——为了mqtt传输

        /// <summary>
        /// One instance per device ID, cached in _deviceDict; ID, Time and Data are all serialised
        /// together by UpdateData.
        /// </summary>
        public class DeviceModel
        {
            public string ID { set; get; }
            public string Time { set; get; }
            public DeviceData Data { set; get; }

            /// <summary>
            /// 解析 Rx数据字符（30个字节）
            /// </summary>
            /// <returns>返回设备数据的JSON字串</returns>
            public string UpdateData(byte[] rawDatas,DateTime dt)
            {
                // Needs at least 20 bytes and a non-null Data. Byte 3 bits 0 to 7 and byte 2 bits
                // 0, 1, 2 and 7 are flags. Mode (8-9), SetTem (10-11) and WindLevel (12-13) are
                // big-endian unsigned, and AmbTem (18-19) is signed, so 0xFF, 0xF6 gives -10.
                // ErrorCode is byte 17 as two uppercase hex digits.
                Time = dt.ToString("yyyy-MM-dd HH:mm:ss");
                Data.IsExist = ((rawDatas[3] & 0x01) > 0);
                Data.Switch = ((rawDatas[3] & 0x02) > 0);
                Data.UDSwing = ((rawDatas[3] & 0x04) > 0);
                Data.LRSwing = ((rawDatas[3] & 0x08) > 0);
                Data.Sleep = ((rawDatas[3] & 0x10) > 0);
                Data.Heater = ((rawDatas[3] & 0x20) > 0);
                Data.Clean = ((rawDatas[3] & 0x40) > 0);
                Data.SwitchLock = ((rawDatas[3] & 0x80) > 0);
                Data.ModeLock = ((rawDatas[2] & 0x01) > 0);
                Data.SetTemLock = ((rawDatas[2] & 0x02) > 0);
                Data.WindLevelLock = ((rawDatas[2] & 0x04) > 0);
                Data.Offline = ((rawDatas[2] & 0x80) > 0);
                Data.Mode = (ushort)(rawDatas[9] + (rawDatas[8] << 8));
                Data.WindLevel = (ushort)(rawDatas[13] + (rawDatas[12] << 8));
                Data.SetTem = (ushort)(rawDatas[11] + (rawDatas[10] << 8));
                Data.AmbTem = (short)(rawDatas[19] + (rawDatas[18] << 8));
                Data.ErrorCode = rawDatas[17].ToString("X2");
                return JsonHelper.SerializeObject<DeviceModel>(this);
            }

            /// <summary>
            /// Flat state filled by UpdateData; a new entry keeps default values until its first
            /// update.
            /// </summary>
            public class DeviceData
            {
                public bool IsExist { set; get; }
                public bool Offline { set; get; }
                public bool Switch { set; get; }
                public bool UDSwing { set; get; }
                public bool LRSwing { set; get; }
                public bool Sleep { set; get; }
                public bool Heater { set; get; }
                public bool Clean { set; get; }
                public bool SwitchLock { set; get; }
                public bool ModeLock { set; get; }
                public bool SetTemLock { set; get; }
                public bool WindLevelLock { set; get; }
                public ushort Mode { set; get; }
                public ushort WindLevel { set; get; }
                public short AmbTem { set; get; }
                public ushort SetTem { set; get; }
                public string ErrorCode { set; get; }
            }
        }

        #endregion
    }


}
