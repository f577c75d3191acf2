/*
 * Holds one node of a tree for WPF binding. Name, Status, UpdateTime, IP, Version, Count, CountVm
 * and IsExpanded raise PropertyChanged through OnPropertyChanged each time they are set, so bound
 * views refresh; Type, Num and List are plain auto-properties that raise nothing. Child nodes live
 * in List and are appended by Add, and CompareTo lets a list of nodes be sorted by Num. The nested
 * CountViewModel carries a node's port, system, device and online counters.
 */
using CentralParse.Helper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CentralController.Models
{
    /// <summary>
    /// "节点"数据模型
    /// </summary>
    public class INodes : INotifyPropertyChanged, IComparable<INodes>
    {

        /// <summary>
        /// Null until a first update time is assigned.
        /// </summary>
        private DateTime? _updateTime = default(DateTime?);

        private string _name;

        /// <summary>
        /// Nullable so a node can have no status at all; the constructor leaves it null.
        /// </summary>
        private int? _status;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name, which must match the property's own name for
        /// bindings to refresh; with no subscribers nothing is raised.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// "节点"类型
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// "最近更新时间"
        /// </summary>
        public DateTime? UpdateTime
        {
            get
            {
                return _updateTime;
            }
            set
            {
                _updateTime = value;
                OnPropertyChanged("UpdateTime");
            }
        }

        /// <summary>
        /// "IP"
        /// </summary>
        public string IP
        {
            get
            {
                return _ip;
            }
            set
            {
                _ip = value;
                OnPropertyChanged("IP");
            }
        }

        /// <summary>
        /// "版本号"
        /// </summary>
        public string Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
                OnPropertyChanged("Version");
            }
        }

        /// <summary>
        /// "数量"
        /// </summary>
        public string Count
        {
            get
            {
                return _count;
            }
            set
            {
                _count = value;
                OnPropertyChanged("Count");
            }
        }

        /// <summary>
        /// "数量"
        /// </summary>
        public CountViewModel CountVm
        {
            get
            {
                return _countVm;
            }
            set
            {
                _countVm = value;
                OnPropertyChanged("CountVm");
            }
        }

        /// <summary>
        /// "节点"编号
        /// </summary>
        public int Num { get; set; }

        /// <summary>
        /// "节点"名称
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }


        /// <summary>
        /// "节点"状态
        /// </summary>
        public int? Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                OnPropertyChanged("Status");
            }
        }

        /// <summary>
        /// "节点"下包含的所有节点
        /// </summary>
        public ObservableCollection<INodes> List
        {
            // Has no initializer, so List stays null until a caller assigns a collection, and Add
            // needs that assignment first.
            get;
            set;
        }

        ///// <summary>
        ///// "节点"是否expand
        ///// </summary>
        private bool _isExpanded;
        /// <summary>
        /// Notifies on change like the other bound properties, so a view can both read and set the
        /// expanded state.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }
        /// <summary>
        /// These start as empty strings, so IP, Version and Count read "" rather than null until
        /// they are set.
        /// </summary>
        private string _ip = "";
        private string _version = "";
        private string _count = "";
        /// <summary>
        /// Each node gets its own CountViewModel. Changing counters inside it raises no
        /// PropertyChanged; only replacing the whole object through CountVm does.
        /// </summary>
        private CountViewModel _countVm = new CountViewModel();

        /// <summary>
        /// 节点构造函数
        /// </summary>
        public INodes()
        {
            // Goes through the property setter, but no handler can be attached yet during
            // construction, so the only effect is that Status stays null.
            Status = null;
        }

        /// <summary>
        /// IComparable接口实现
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public int CompareTo(INodes node)
        {
            // Orders by Num; an equal Num returns 0, and a null node throws.
            if (this.Num > node.Num)
                return 1;
            else if (this.Num < node.Num)
                return -1;
            else
                return 0;
        }
        /// <summary>
        /// 添加子节点
        /// </summary>
        /// <param name="node"></param>
        public void Add(INodes node)
        {
            // ObservableCollection raises CollectionChanged, so views bound to List see the new
            // child. Throws if List was never assigned.
            this.List.Add(node);
        }
        /// <summary>
        /// 信息界面"端口个数"/"设备个数"数量模块
        /// </summary>
        public class CountViewModel
        {
            /// <summary>
            /// Plain auto-properties with no change notification.
            /// </summary>
            public int PortCnt { get; set; }
            public int SysCnt { get; set; }
            public int DevCnt { get; set; }
            public int OnlineCnt { get; set; }

            /// <summary>
            /// PortCnt, SysCnt and DevCnt start at -1, so an unassigned count can be told apart
            /// from a real 0, while OnlineCnt starts at 0.
            /// </summary>
            public CountViewModel()
            {
                PortCnt = -1;
                SysCnt = -1;
                DevCnt = -1;
                OnlineCnt = 0;
            }

        }

    }
}
