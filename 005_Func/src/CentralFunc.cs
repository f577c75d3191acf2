/*
 * Turns an activation message for a centralized group into device control commands published over
 * MQTT. NewCentralizedActive splits a ';'-separated string into an ActiveModel and hands it to
 * Active. Active loads the group from MySQL, turns each valid detail into a "Key:Value" control
 * string, and sends one command per gateway IMEI with that gateway's device codes. Each publish is
 * also written as a text log line. The class is a lazily created singleton with no other fields,
 * so Active can also be called directly with a model.
 */
using CentralParse.Sys;
using MQTT;
using Newtonsoft.Json;
using LogSaver;
using System;
using System.Collections.Generic;
using System.Linq;
using MySql;
using MySql.Models;
namespace Func
{
    public class CentralFunc
    {
        #region  单例实现
        private static readonly object _createLockObj = new object();
        private static CentralFunc _instance;
        /// <summary>
        /// Double-checked locking. The unlocked null test skips the lock once the instance exists,
        /// and the second test inside the lock stops two threads that both saw null from each
        /// creating an instance.
        /// </summary>
        public static CentralFunc GetInstance()
        {
            if (_instance == null)
                lock (_createLockObj)
                    if (_instance == null)
                        _instance = new CentralFunc();
            return _instance;
        }
        #endregion
        public CentralFunc()
        {

        }
        /// <summary>
        /// Expects "ID;Type;Time" split on ';'. Fewer than three parts are ignored, and any parse
        /// or send failure is logged, and nothing is published.
        /// </summary>
        public void NewCentralizedActive(string e)
        {
            try
            {
                string[] str = e.Split(';');
                if (str.Length >= 3)
                {
                    string ID = str[0];
                    string CentralType = str[1];
                    // Parts after the third are never read. For input "12;s;<time>;x", ID is "12"
                    // and "x" is ignored.
                    DateTime time = Convert.ToDateTime(str[2]);
                    Active(new Model.CentralModel.ActiveModel()
                    {
                        ID = ID,
                        Type = CentralType,
                        Time = time,
                    });
                }
            }
            catch (Exception exp)
            {
                LogTxtSaver.GetInstance().Save("Centralized Active Failed: " + exp.Message, DateTime.Now);
            }
        }
        public void Active(Model.CentralModel.ActiveModel am)
        {
            // Active sends nothing unless the group's own status is "valid", at least one detail
            // is "valid", and the group has at least one device. Detail rows with any other status
            // are dropped before translation.
            Centralized cds = MySqlHelper.GetCentralized(am.ID);
            List<CentralizedDetail> CentralizedDetails = cds.CentralizedDetails.Where(x => x.Status.Equals("valid")).ToList();
            if (cds.Status.Equals("valid") && CentralizedDetails.Count > 0 && cds.CentralizedDevices.Count > 0)
            {
                // Maps each gateway IMEI to the device codes behind it, looked up from the group's
                // DevId values. One command is later sent per key.
                Dictionary<string, List<string>> imeiCodes = MySqlHelper.GetImeiDictByDevIDs(cds.CentralizedDevices.Select(x => x.DevId).ToList());
                List<string> states = new List<string>();
                foreach (var cd in CentralizedDetails)
                {
                    string Key = cd.Key;
                    string Value = cd.Value.ToString();
                    // Known stored keys are renamed to the device-side names. Any key not listed
                    // passes through unchanged, with its value as is.
                    switch (cd.Key)
                    {
                        case "switch":
                            Key = "Switch"; break;
                        case "mode":
                            Key = "Mode"; break;
                        case "windSpeed":
                            Key = "WindLevel"; break;
                        case "swingWind":
                            Key = "Swing"; break;
                        case "ventilationMode":
                            Key = "AirMode"; break;
                        case "screenMark":
                            Key = "Colatorium"; break;
                        case "sleep":
                            Key = "Sleep"; break;
                        case "heating":
                            Key = "Heater"; break;
                        case "healthy":
                            Key = "Health"; break;
                        case "clean":
                            Key = "Clean"; break;
                        case "windSpeedLock":
                            Key = "WindLevelLock"; break;
                        case "tempLock":
                            Key = "SetTemLock"; break;
                        case "temp":
                            // Temperature gets a zero digit appended, so a stored 26 becomes
                            // "SetTem:260".
                            Key = "SetTem"; Value = Value + "0"; break;
                        case "modeLock":
                            Key = "ModeLock"; break;
                        case "switchLock":
                            Key = "SwitchLock"; break;
                        case "allLock":
                            Key = "AllLock"; break;
                    }
                    // Each detail yields one string. For example, a "switch" detail with value 1
                    // becomes "Switch:1".
                    string Formula = Key + ":" + Value;
                    states.Add(Formula);
                }
                foreach (var imei in imeiCodes.Keys)
                {
                    // Every gateway gets the same full list of states in a single command.
                    SystemControl sc = new SystemControl
                    {
                        Type = "s",
                        Imei = imei,
                        Codes = imeiCodes[imei],
                        Controls = states,
                    };
                    MQTTClient.GetInstance("").Publish("/Centralized/Control/CentralFunc", JsonConvert.SerializeObject(sc));
                    // Both log lists end with a comma, so codes A and B are logged as "A,B,".
                    string strControls = "";
                    foreach (string ctrl in states)
                    {
                        strControls = strControls + ctrl + ",";
                    }
                    string strCodes = "";

                    foreach (string code in imeiCodes[imei])
                    {
                        strCodes = strCodes + code + ",";
                    }
                    string logCtrl = string.Format("CentralFunc: {0};{1};{2};{3}", "s", imei, strCodes, strControls);
                    LogTxtSaver.GetInstance().Save(logCtrl);
                }
            }
        }

        /// <summary>
        /// Start and Stop hold no threads or resources here, and both return true.
        /// </summary>
        public bool Start()
        {
            return true;
        }

        public bool Stop()
        {
            return true;
        }
    }
}
