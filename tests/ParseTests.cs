/*
 * Feeds gateway frames into SystemParser and checks the events it raises, the acknowledgement and
 * control frames it sends, and the rows and log lines it writes. xUnit makes a new class instance
 * per test, so the constructor subscribes fresh lists to every parser event and each test starts
 * with them empty. Frames come from TestEnv builders or from fixed bytes. Parse wraps them in a
 * FrameContent stamped with the current time and converts them for the given IMEI.
 */
using CentralParse.CustomEventArgs;
using CentralParse.Frame;
using CentralParse.Helper;
using CentralParse.ISys;
using CentralParse.Sys;
using LogSaver;
using MySql;
using MySql.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Central.Tests
{
    [Collection("Central")]
    public class ParseTests
    {
        private readonly SystemParser _parser = new SystemParser();
        private readonly List<ISystemCmd> _sent = new List<ISystemCmd>();
        private readonly List<byte[]> _sentData = new List<byte[]>();
        private readonly List<CreateGPRSEventArgs> _created = new List<CreateGPRSEventArgs>();
        private readonly List<DevStatusUpdateEventArgs> _statuses = new List<DevStatusUpdateEventArgs>();
        private readonly List<DataUpdateEventArgs> _datas = new List<DataUpdateEventArgs>();
        private readonly List<D2SJsonEventArgs> _jsons = new List<D2SJsonEventArgs>();

        public ParseTests()
        {
            // DataBytes is copied when the event fires, so later changes to the command cannot
            // alter what the test compares.
            _parser.SystemSc += (s, e) => { _sent.Add(e.SystemCmd); _sentData.Add(e.SystemCmd.DataBytes.ToArray()); };
            _parser.CreateGPRS += (s, e) => _created.Add(e);
            _parser.DevStatusUpdate += (s, e) => _statuses.Add(e);
            _parser.DataUpdate += (s, e) => _datas.Add(e);
            _parser.D2SJson += (s, e) => _jsons.Add(e);
        }

        private void Parse(string imei, byte[] frame)
        {
            _parser.Parse(new FrameContent(DateTime.Now, frame).ParseFrameToSystemFrame(imei));
        }

        [Fact]
        public void HeartbeatAndAcknowledgementAsBytesOnTheWire()
        {
            // A fixed heartbeat frame, with the exact bytes expected back below it, pins the wire
            // format independently of the TestEnv builders.
            byte[] heartbeat = Convert.FromHexString("5A5A0706050403020161234567890123000150" + "8B");
            Parse("861234567890123", heartbeat);
            Assert.Equal(Convert.FromHexString("5A5A6123456789012307060504030201000350" + "00A2" + "8E"), _sent.Single().To5AFrame().Content.FrameBytes);
        }

        [Fact]
        public void HeartbeatSavesTheGatewayOnceAndIsAcknowledged()
        {
            string imei = TestEnv.NewImei(), mac = CommonHelper.ImeiToMac(imei);
            Parse(imei, TestEnv.GatewayFrame(imei, 0x50));
            // Two heartbeats from one gateway create it only once but are both acknowledged.
            Parse(imei, TestEnv.GatewayFrame(imei, 0x50));

            Assert.Single(_created);
            Assert.Equal((imei, mac), (_created[0].Imei, _created[0].Mac));
            using (var db = new AuxDataContext())
            {
                Assert.Equal(mac, db.Gprs.Single(x => x.Imei == imei).Gprs);
            }
            Assert.Equal(2, _sent.Count);
            ISystemCmd ack = _sent[0];
            Assert.Equal((byte)0x50, ack.FuncCode);
            Assert.Equal(new byte[] { 0x00, 0xA2 }, _sentData[0]);
            // The acknowledgement is addressed to the gateway's MAC from the platform address and
            // tagged with the IMEI.
            Assert.Equal((mac, TestEnv.Platform, imei), (ack.AimAddress, ack.SourceAddress, ack.Imei));

            // Encoding the acknowledgement and parsing it back must give the same function code,
            // addresses and data.
            ISystemFrame back = ack.To5AFrame().Content.ParseFrameToSystemFrame(imei);
            Assert.Equal((ack.FuncCode, ack.AimAddress, ack.SourceAddress), (back.FuncCode, back.AimAddress, back.SourceAddress));
            Assert.Equal(_sentData[0], back.DataBytes.ToArray());
        }

        [Fact]
        public void StatusFrameSavesDevicesAndReportsStatusAndData()
        {
            string imei = TestEnv.NewImei(), mac = CommonHelper.ImeiToMac(imei);
            Parse(imei, TestEnv.GatewayFrame(imei, 0x50));
            // Five leading zero bytes, then three status records.
            byte[] data = new byte[5]
                .Concat(TestEnv.StatusRecord(0, 0, 0, true, true, 2, 260, -10, 0x1E))
                .Concat(TestEnv.StatusRecord(1, 2, 4, false, false, 1, 240, 25, 0))
                .Concat(TestEnv.StatusRecord(4, 0, 0, true, true, 1, 240, 25, 0))
                .ToArray();
            Parse(imei, TestEnv.GatewayFrame(imei, 0x51, data));

            string first = mac + "-1-1-1", second = mac + "-2-3-5";
            // Zero-based record positions 0-0-0 and 1-2-4 become codes ending -1-1-1 and -2-3-5;
            // the third record, at position 4, produces neither a status nor a device. Status 1
            // goes with the switched-on record and 2 with the switched-off one.
            Assert.Equal(new[] { (first, 1), (second, 2) }, _statuses.Select(x => (x.DevID, x.Status)));
            Assert.Equal(new[] { first, second }, MySqlHelper.GetDevicesByImei(imei).Select(x => x.DevCode).OrderBy(x => x));
            var json = Newtonsoft.Json.Linq.JObject.Parse(_datas[0].Data)["Data"];
            // The data JSON carries the record's values, with the error byte 0x1E written as the
            // hex text 1E.
            Assert.Equal((true, 2, 260, -10, "1E"), ((bool)json["Switch"], (int)json["Mode"], (int)json["SetTem"], (int)json["AmbTem"], (string)json["ErrorCode"]));
            Assert.False((bool)Newtonsoft.Json.Linq.JObject.Parse(_datas[1].Data)["Data"]["Switch"]);
        }

        [Fact]
        public void TimeJsonAndAcknowledgementFrames()
        {
            string imei = TestEnv.NewImei();
            Parse(imei, TestEnv.GatewayFrame(imei, 0x5F));
            Assert.Equal((byte)0x5F, _sent.Single().FuncCode);
            // The time reply starts with the year minus 1970 and the zero-based month.
            Assert.Equal((byte)(DateTime.Now.Year - 1970), _sentData[0][0]);
            Assert.Equal((byte)(DateTime.Now.Month - 1), _sentData[0][1]);

            // Of the three JSON frames, only the first raises D2SJson: the second lacks result and
            // the third lacks the trailing NUL.
            Parse(imei, TestEnv.GatewayFrame(imei, 0x66, Encoding.ASCII.GetBytes("{\"t\":\"x\",\"result\":{}}\0")));
            Parse(imei, TestEnv.GatewayFrame(imei, 0x66, Encoding.ASCII.GetBytes("{\"t\":\"x\"}\0")));
            Parse(imei, TestEnv.GatewayFrame(imei, 0x66, Encoding.ASCII.GetBytes("{\"t\":\"x\",\"result\":{}}")));
            Assert.Equal(imei, _jsons.Single().Imei);

            Parse(imei, TestEnv.GatewayFrame(imei, 0x52, 0x00));
            // A 0x52 frame with data 0 writes a success line carrying the IMEI to the shared log
            // file.
            Assert.Contains(imei + " control success!", File.ReadAllText(LogTxtSaver.GetInstance().FileName));
        }

        [Fact]
        public void BadFramesAreRefusedAndForeignOnesIgnored()
        {
            string imei = TestEnv.NewImei();
            byte[] wrongCrc = TestEnv.GatewayFrame(imei, 0x50);
            // Altering the last byte, zeroing bytes 16 and 17, or cutting off the last two bytes
            // each makes parsing throw.
            wrongCrc[wrongCrc.Length - 1] ^= 0xFF;
            Assert.Throws<Exception>(() => Parse(imei, wrongCrc));
            byte[] zeroLength = TestEnv.GatewayFrame(imei, 0x50);
            zeroLength[16] = 0; zeroLength[17] = 0;
            Assert.Throws<Exception>(() => Parse(imei, zeroLength));
            byte[] tooShort = TestEnv.GatewayFrame(imei, 0x5F, 1, 2, 3);
            Assert.Throws<Exception>(() => Parse(imei, tooShort.Take(tooShort.Length - 2).ToArray()));

            // Frames from the platform to itself, to the gateway from another source, or with the
            // unknown function 0x99 are ignored, with no reply and no new gateway.
            Parse(imei, TestEnv.Frame(TestEnv.Platform, TestEnv.Platform, 0x50));
            Parse(imei, TestEnv.Frame(CommonHelper.ImeiToMac(imei), "11111111111111", 0x50));
            Parse(imei, TestEnv.GatewayFrame(imei, 0x99));
            Assert.Empty(_sent);
            Assert.Empty(_created);
        }

        [Fact]
        public void SingleControlSendsOneFramePerSettingWithItsMasks()
        {
            // Five codes and four settings produce just two 0x52 frames to gateway GW. Their data
            // share the same 13-byte head and differ only in the last three bytes.
            _parser.Control(new SystemControl
            {
                Type = "s",
                Imei = "IMEI",
                Codes = new List<string> { "GW-2-10-9", "GW-2-10-64", "GW-1-1", "GW-9-1-1", "GW-1-17-1" },
                Controls = new List<string> { "Switch:1", "SetTem:260", "Mode:x", "Fan:3" }
            });
            Assert.Equal(2, _sent.Count);
            Assert.All(_sent, x => Assert.Equal((byte)0x52, x.FuncCode));
            Assert.Equal(("GW", TestEnv.Platform, "IMEI"), (_sent[0].AimAddress, _sent[0].SourceAddress, _sent[0].Imei));
            byte[] head = { 0x00, 14, 0x02, 0x02, 0x00, 0x80, 0, 0, 0, 0, 0, 0x01, 0 };
            Assert.Equal(head.Concat(new byte[] { 0x00, 0x00, 0x01 }), _sentData[0]);
            Assert.Equal(head.Concat(new byte[] { 0x09, 0x01, 0x04 }), _sentData[1]);
        }

        [Fact]
        public void CombinedControlPutsEverySettingInItsSlotAndCombinesLocks()
        {
            // Type m puts every setting into a single frame for the one unit.
            _parser.Control(new SystemControl
            {
                Type = "m",
                Imei = "IMEI",
                Codes = new List<string> { "GW-1-3-1" },
                Controls = new List<string> { "Mode:2", "SetTem:255", "SwitchLock:1", "ModeLock:1", "Clean:1" }
            });
            byte[] data = _sentData.Single();
            // The second byte, 35, is two less than the 37-byte total.
            Assert.Equal(37, data.Length);
            Assert.Equal(new byte[] { 0x00, 35, 0x01, 0x00, 0x04, 0, 0, 0, 0, 0, 0, 0, 0x01 }, data.Take(13));
            // After the 13-byte head, each setting has a fixed offset: Mode 2 at 3, SetTem 255 as
            // the two bytes 00 FF at 18, both locks combined in one byte at 21, and Clean at 23.
            Assert.Equal(2, data[13 + 3]);
            Assert.Equal(new byte[] { 0x00, 0xFF }, data.Skip(13 + 18).Take(2));
            Assert.Equal(0x06, data[13 + 21]);
            Assert.Equal(1, data[13 + 23]);
        }
    }
}
