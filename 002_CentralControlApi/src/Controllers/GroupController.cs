/*
 * Manages the group tree, the devices bound to each group and each group's background image. The
 * hierarchy is encoded in Code as one sequence number per level joined by hyphens, for example
 * "2-5-1" at Level 2. Save allocates the next number among siblings, and Delete finds descendants
 * by the "code-" prefix. Bindings are GroupDevice rows carrying a position string. An image is
 * kept twice: as a data-URL string in GroupImg, and as a file under Group_Imgs beside the
 * application whose name is stored in Url. IsInsideFolder vets file paths before they are written
 * or deleted.
 */
using static CentralControlApi.DTOs.CommonDTOs;
using static CentralControlApi.DTOs.GroupDTOs;
using CentralControlApi.Filter;
using CentralControlApi.Helper;
using MySql;
using MySql.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace CentralControlApi.Controllers
{
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class GroupController : ControllerBase
    {
        /// <summary>
        /// Injected context; every action reads and writes through it.
        /// </summary>
        private readonly AuxDataContext _dbContext;
        public GroupController(AuxDataContext dbContext)
        {
            _dbContext = dbContext;
        }
        /// <summary>
        /// 获取分组列表
        /// </summary>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<Group> Get()
        {
            // Returns every group, all levels together, sorted by name; the client rebuilds the
            // tree from Code, Level or ParentId.
            return _dbContext.Groups.OrderBy(x => x.Name).ToList();
        }
        /// <summary>
        /// 分组重命名
        /// </summary>
        /// <param name="rm"></param>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Rename(RenameModel rm)
        {
            HttpResultModel hrm = new HttpResultModel();

            // Only Name changes, so Code, Level and the hierarchy are untouched.
            Group findGroup = _dbContext.Groups.Where(x => x.Id == rm.GroupID).FirstOrDefault();
            if (findGroup != null)
            {
                findGroup.Name = rm.Name;
                _dbContext.SaveChanges();

                hrm.Success = true;
                hrm.Result = new { findGroup.Id };
                hrm.Message = "更新名称成功！";
            }
            else
            {
                // On the not-found path, Success is left at its default and Result is unset.
                hrm.Message = "更新失败！找不到对应的分组！";
            }
            return hrm;
        }

        /// <summary>
        /// 编辑设备位置
        /// </summary>
        /// <param name="pm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Position(PositionModel pm)
        {
            HttpResultModel hrm = new HttpResultModel();

            // A binding is identified by the group and device pair. Position is stored as the
            // client's string; Binding creates it as "0,0,0".
            GroupDevice findGroupDevice = _dbContext.GroupDevices.Where(x => x.GroupId == pm.GroupID && x.DevId == pm.DevID).FirstOrDefault();
            if (findGroupDevice != null)
            {
                findGroupDevice.Position = pm.Position;
                _dbContext.SaveChanges();

                hrm.Success = true;
                hrm.Result = new { findGroupDevice.Id };
                hrm.Message = "更新位置信息成功！";
            }
            else
            {
                hrm.Message = "更新失败！找不到对应的设备绑定关系！";
            }
            return hrm;
        }

        /// <summary>
        /// 分组绑定设备
        /// </summary>
        /// <param name="bm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Binding(BindingModel bm)
        {
            HttpResultModel hrm = new HttpResultModel();

            Group findGroup = _dbContext.Groups.Where(x => x.Id == bm.GroupID).FirstOrDefault();
            if (findGroup != null)
            {
                List<String> devNames = new List<string>();
                // Each id is bound only if the device exists and is not already in this group.
                // Unknown or already bound ids are skipped silently, and the call still reports
                // success.
                foreach (String dID in bm.DevIDs)
                {
                    Device findDevice = _dbContext.Devices.Where(x => x.Id == dID).FirstOrDefault();
                    GroupDevice findGroupDevice = _dbContext.GroupDevices.Where(x => x.DevId == dID && x.GroupId == findGroup.Id).FirstOrDefault();

                    if (findGroup != null && findDevice != null && findGroupDevice == null)
                    {
                        string groupDeviceID = CommonHelper.GetGUID();

                        _dbContext.GroupDevices.Add(new GroupDevice
                        {
                            Id = groupDeviceID,
                            DevId = findDevice.Id,
                            GroupId = findGroup.Id,
                            Position = "0,0,0"
                        });
                        // Saving inside the loop lets the next lookup see this new row, so an id
                        // repeated in DevIDs is bound only once.
                        _dbContext.SaveChanges();

                        // DevNames lists only the devices newly bound by this call.
                        devNames.Add(findDevice.Name);
                    }
                }
                _dbContext.SaveChanges();

                hrm.Success = true;
                hrm.Result = new { GroupName = findGroup.Name, DevNames = devNames };
                hrm.Message = "绑定成功！";
                return hrm;
            }
            else
            {
                hrm.Message = "绑定失败！找不到对应的分组！";
                return hrm;
            }
        }

        /// <summary>
        /// 分组解绑设备
        /// </summary>
        /// <param name="bm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Unbinding(BindingModel bm)
        {
            HttpResultModel hrm = new HttpResultModel();

            Group findGroup = _dbContext.Groups.Where(x => x.Id == bm.GroupID).FirstOrDefault();
            if (findGroup != null)
            {
                List<String> devNames = new List<string>();

                foreach (String dID in bm.DevIDs)
                {
                  
                    // Removals are only staged here and committed together at the SaveChanges
                    // after the loop.
                    GroupDevice findGroupDevice = _dbContext.GroupDevices.Where(x => x.DevId == dID && x.GroupId == findGroup.Id).FirstOrDefault();

                    if (findGroupDevice != null)
                    {
                        _dbContext.Remove(findGroupDevice);

                        Device findDevice = _dbContext.Devices.Where(x => x.Id == dID).FirstOrDefault();

                        // A binding whose device row no longer exists is still removed, but no
                        // name is reported for it.
                        if(findDevice != null)
                        {
                            devNames.Add(findDevice.Name);
                        }
                    }
                }
                _dbContext.SaveChanges();

                hrm.Success = true;
                hrm.Result = new { GroupName = findGroup.Name, DevNames = devNames };
                hrm.Message = "解绑成功！";
                return hrm;
            }
            else
            {
                hrm.Message = "解绑失败！找不到对应的分组！";
                return hrm;
            }
        }

        /// <summary>
        /// 删除分组及其子分组
        /// </summary>
        /// <param name="dm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Delete(DeleteModel dm)
        {
            HttpResultModel hrm = new HttpResultModel();
            List<String> groupNames = new List<String>();
            // Same image folder as SaveImgs; a stored Url is appended to this path to locate its
            // file.
            string BaseDirPath = AppDomain.CurrentDomain.BaseDirectory + "Group_Imgs\\";
            try
            {
                foreach (String id in dm.GroupIDs)
                {
                    // Ids that do not exist are skipped. If a parent and its child are both
                    // listed, the child is already gone once the parent is committed, so it is
                    // skipped too.
                    Group g_target = _dbContext.Groups.Where(x => x.Id == id).FirstOrDefault();
                    if (g_target != null)
                    {
                        // Descendants match on the "code-" prefix, so deleting "3" also removes
                        // "3-1" and "3-1-2" but not "31". The target is appended so it is removed
                        // in the same pass.
                        List<Group> g_target_children = _dbContext.Groups.Where(x => x.Code.StartsWith(g_target.Code + "-")).ToList();
                        g_target_children.Add(g_target);

                        foreach (Group g in g_target_children)
                        {
                            //移除分组相关联的设备
                            List<GroupDevice> findGroupDevices = _dbContext.GroupDevices.Where(x => x.GroupId == g.Id).ToList();
                            if (findGroupDevices.Count > 0)
                            {
                                _dbContext.GroupDevices.RemoveRange(findGroupDevices);
                            }
                            //移除分组相关联的背景图片
                            List<GroupImg> findGroupImgs = _dbContext.GroupImgs.Where(x => x.GroupId.Equals(g.Id)).ToList();
                            if (findGroupImgs.Count > 0)
                            {
                                foreach(GroupImg gi in findGroupImgs)
                                {
                                    String filePath = BaseDirPath + gi.Url;
                                    // A file is deleted only if its resolved path lies inside the
                                    // image folder and it exists; the rows are removed either way.
                                    if (IsInsideFolder(BaseDirPath, filePath) && System.IO.File.Exists(filePath))
                                    {
                                        System.IO.File.Delete(filePath);
                                    }
                                }
                                _dbContext.GroupImgs.RemoveRange(findGroupImgs);
                            }
                            //移除自己
                            _dbContext.Groups.Remove(g);
                        }

                        // Only the names of the requested groups are reported, not their
                        // descendants.
                        groupNames.Add(g_target.Name);
                        // Each requested group is committed separately. If a later one throws,
                        // earlier deletions stay saved and the catch returns the message with
                        // Success unset.
                        _dbContext.SaveChanges();
                    }
                }
                hrm.Success = true;
                hrm.Message = "删除成功！";
                hrm.Result = groupNames;
            }
            catch (Exception ex)
            {
                hrm.Message = ex.Message;
            }
            return hrm;
        }

        /// <summary>
        /// 添加分组
        /// </summary>
        /// <param name="sm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Save(SaveModel sm)
        {
            HttpResultModel hrm = new HttpResultModel();
            try
            {
                // For a root group, the prefix stays empty and the level stays 0. For a child
                // group, the prefix becomes the parent's code plus "-" and the level becomes the
                // parent's level plus one.
                string parentCode = "";
                string localType = "1"; //类型为1是自定义，新增的项目全部为1
                // An empty or null name falls back to a default group name.
                string localName = String.IsNullOrEmpty(sm.Name) ? "未命名分组" : sm.Name;
                int localLevel = 0;
                List<Group> sameLevelGroups = new List<Group>();

                //取得同级分组信息
                if (String.IsNullOrEmpty(sm.ParentID))
                {
                    //新增根组，取得根组信息
                    sameLevelGroups = _dbContext.Groups.Where(x => x.Level.Equals(0)).ToList();
                }
                else
                {
                    //取得在父组信息，以此获得新增组信息
                    Group parentGroup = _dbContext.Groups.Where(x => x.Id.Equals(sm.ParentID)).FirstOrDefault();
                    if (parentGroup != null)
                    {
                        parentCode = parentGroup.Code + "-";
                        localLevel = parentGroup.Level + 1;

                        // Siblings are the groups one level below the parent whose code starts
                        // with "parentCode-". For parent "3", that matches "3-1" and "3-2" but not
                        // "31-1".
                        sameLevelGroups = _dbContext.Groups.Where(x => x.Level.Equals(localLevel) && x.Code.StartsWith(parentCode)).ToList();
                    }
                    else
                    {
                        throw new Exception("无法获取父组信息！");
                    }
                }
                //拼出Code内容：真正的code为被当前分级等级隔开的编号，子标最大值加一
                int max = 0;
                // The sibling number is the segment at index localLevel. For siblings "3-1" and
                // "3-2" at level 1, max is 2, so the new code is "3-3". A segment that is not
                // numeric is ignored. With no siblings, max stays 0 and the first code is "…1".
                foreach (Group g in sameLevelGroups)
                {
                    String[] keyCodes = g.Code.Split('-');
                    int lastCodeInt;
                    if (keyCodes.Length > localLevel)
                    {
                        bool convertResult = int.TryParse(keyCodes[localLevel], out lastCodeInt);
                        if (convertResult && lastCodeInt > max)
                        {
                            max = lastCodeInt;
                        }
                    }
                }
                parentCode += (max + 1) + "";

                // ParentId is stored as received, so a root group keeps a null or empty ParentId.
                _dbContext.Groups.Add(new Group
                {
                    Id = CommonHelper.GetGUID(),
                    Code = parentCode,
                    Name = localName,
                    Level = localLevel,
                    Type = localType,
                    ParentId = sm.ParentID
                });

                _dbContext.SaveChanges();

                hrm.Success = true;
                hrm.Message = "添加分组成功！";
                hrm.Result = localName;

            }
            catch (Exception ex)
            {
                hrm.Message = ex.Message;
            }
            return hrm;
        }

        /// <summary>
        /// 获取背景图片
        /// </summary>
        /// <param name="groupID"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public string Imgs(String groupID)
        {
            // Returns the stored data-URL string, not the file on disk, and "" when the group has
            // no image. SaveImgs keeps at most one row per group by updating the existing one.
            GroupImg GI = _dbContext.GroupImgs.Where(x => x.GroupId.Equals(groupID)).FirstOrDefault();
            if (GI != null)
            {
                return GI.Base64;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 保存背景图片
        /// </summary>
        /// <param name="gism"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel SaveImgs(GroupImgSaveModel gism)
        {
            HttpResultModel hrm = new HttpResultModel();
            try
            {
                string group_id = gism.GroupId;
                var imgstr = gism.Base64String;

                // Expects a data URL such as "data:image/png;base64,AAAA". The extension becomes
                // "png", and the payload is the text between the first and second comma. A string
                // without a comma throws here, and the catch reports the failure.
                var ext = imgstr.Split(";")[0].Replace("data:image/", ""); //文件名后缀
                var imgData = imgstr.Split(",")[1];  // 截掉 "data:image/png;base64,"
                string BaseDirPath = AppDomain.CurrentDomain.BaseDirectory + "Group_Imgs\\";
                // GroupId and the extension both come from the request, so the name can contain
                // path segments; the check below rejects any name that resolves outside the
                // folder.
                string UrlName = gism.GroupId.ToString() + "-" + Guid.NewGuid().ToString() + "." + ext; //文件名：分组编号+UUID
                string FilePath = BaseDirPath + UrlName;

                if (!IsInsideFolder(BaseDirPath, FilePath))
                {
                    throw new Exception("图片文件名不合法！");
                }


                // The folder is created on first use so that WriteAllBytes has a directory to
                // write into.
                if (!Directory.Exists(BaseDirPath))
                {
                    Directory.CreateDirectory(BaseDirPath);
                }


                byte[] bytes = Convert.FromBase64String(imgData);

                // Each group has one image. An existing row is repointed to the new file, and its
                // old file is removed first.
                GroupImg GI = _dbContext.GroupImgs.Where(x => x.GroupId.Equals(group_id)).FirstOrDefault();

                if (GI != null)
                {
                    //获取旧文件的目录，清除掉老的图片文件
                    String OldFilePath= BaseDirPath + GI.Url;
                    if (IsInsideFolder(BaseDirPath, OldFilePath) && System.IO.File.Exists(OldFilePath))
                    {
                        System.IO.File.Delete(OldFilePath);
                    }

                    // Base64 keeps the whole data URL, including the "data:image/…;base64,"
                    // header, which is what Imgs returns.
                    GI.Url = UrlName;
                    GI.Base64 = imgstr;
                    _dbContext.SaveChanges();
                }
                else
                {
                    _dbContext.GroupImgs.Add(new GroupImg
                    {
                        Id = CommonHelper.GetGUID(),
                        GroupId = group_id,
                        Base64 = imgstr,
                        Url = UrlName
                    });
                }
                // The bytes are decoded before the old file is deleted, so a bad payload changes
                // nothing. The row is saved before the bytes are written: if writing fails, the
                // database points at a file that was never created.
                _dbContext.SaveChanges();




                // The new file name includes a fresh GUID, so it never overwrites an earlier file.
                System.IO.File.WriteAllBytes(FilePath, bytes);//文件写入缓存，用于读取


                hrm.Success = true;
                hrm.Message = "保存图片成功！";
            }
            catch (Exception ex)
            {
                // Unlike the other actions, the exception text goes into Result and Message holds
                // a fixed failure text.
                hrm.Success = false;
                hrm.Result = ex.Message;
                hrm.Message = "保存图片失败！";
            }
            return hrm;
        }
        #region 用于保存图片
        /// <summary>
        /// 判断文件路径是否位于指定目录之内
        /// </summary>
        /// <param name="baseDir"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static bool IsInsideFolder(string baseDir, string filePath)
        {
            // GetFullPath resolves relative segments such as "..", so a name like "../x.png" ends
            // up outside the base and fails the check.
            string fullBase = Path.GetFullPath(baseDir);
            string fullPath = Path.GetFullPath(filePath);
            // The path must be strictly longer than the base, so the folder itself does not count.
            // The comparison is ordinal, so case differences make the paths unequal.
            return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.Ordinal);
        }

        /// <summary>
        /// 将base64编码转换成图片
        /// </summary>
        /// <param name="base64Code"></param>
        /// <returns></returns>
        private Bitmap Base64ToImg(string base64Code)
        {
            // Invalid base64 throws FormatException here, before any stream is created.
            byte[] bytes = Convert.FromBase64String(base64Code);

            // The stream is left open because a Bitmap created from a stream needs that stream for
            // the bitmap's whole lifetime; the caller owns the returned Bitmap.
            MemoryStream memStream = new MemoryStream(bytes);

            Bitmap bmp = new Bitmap(memStream);

            return bmp;
        }
        #endregion
    }
}
