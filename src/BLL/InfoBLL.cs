/*
 * Gathers the enterprises on this machine, each a tax number, machine number and area code, and
 * caches the merged update result with an expiry. The enterprise list comes from a main registry
 * entry, its subkeys and folder names under a log path, with entries that share a tax number kept
 * next to each other. Reading and writing the cache both go through StorageHelper and both depend
 * on HttpBLL's network time, so without a reachable time server the cache is neither read nor
 * written. The remaining methods filter out white-listed entries and fill an {appid} placeholder.
 */
using AutoUpdate.Model;
using AutoUpdate.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AutoUpdate.BLL
{
    internal class InfoBLL
    {
        private static InfoBLL instance = new InfoBLL();
        public static InfoBLL Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// 读取缓存数据
        /// </summary>
        public bool ReadCacheData(ref List<EnterpriseInfo> enterpriseList, ref UpdateInfoModel clientInfo, ref Dictionary<string, List<EnterpriseInfo>> enterpriseListMap)
        {
            StorageModel storage = StorageHelper.GetStorage();
            var currentTime = HttpBLL.Instance.GetNetworkTime();
            DateTime expireTime;

            // The cache is valid only when network time was obtained, the stored expiry parses,
            // and the current time is not past it. For example, an expiry of 10:00 and a network
            // time of 09:59 return the cached data.
            if (currentTime.Year != 1 && DateTime.TryParse(storage.CacheData.ExpireTime, out expireTime) && currentTime <= expireTime)
            {
                // The three ref values are replaced only on success; on failure the caller's
                // values are left as they were.
                enterpriseList = storage.CacheData.EnterpriseList;
                clientInfo = storage.CacheData.ClientInfo;
                enterpriseListMap = storage.CacheData.EnterpriseListMap;
                Trace.TraceInformation(ConstString.ReadCacheDataSuccess);
                return true;
            }

            Trace.TraceInformation(ConstString.ReadCacheDataFailure);
            return false;
        }

        /// <summary>
        /// 更新缓存数据
        /// </summary>
        public void UpdateCacheData(List<EnterpriseInfo> enterpriseList, UpdateInfoModel clientInfo, Dictionary<string, List<EnterpriseInfo>> enterpriseListMap)
        {
            // A null clientInfo leaves the stored cache untouched.
            if (clientInfo == null)
            {
                return;
            }
            StorageModel storage = StorageHelper.GetStorage();

            // checkTime is a number of hours held as text. If it does not parse, TryParse leaves 0
            // and the cache expires at the moment it is written; "12" at 08:00 gives an expiry of
            // 20:00.
            double checkTime = 0;
            double.TryParse(clientInfo.checkTime, out checkTime);
            var currentTime = HttpBLL.Instance.GetNetworkTime();
            if (currentTime.Year != 1)
            {
                // The expiry is local time written as text, which ReadCacheData later reads back
                // with DateTime.TryParse.
                storage.CacheData.ExpireTime = currentTime.AddHours(checkTime).ToString("yyyy-MM-dd HH:mm:ss");
                storage.CacheData.EnterpriseList = enterpriseList;
                storage.CacheData.ClientInfo = clientInfo;
                storage.CacheData.EnterpriseListMap = enterpriseListMap;
                StorageHelper.SetStorage(storage);
                Trace.TraceInformation(ConstString.UpdateCacheDataSuccess);
            }
        }

        /// <summary>
        /// 获取用户信息
        /// </summary>
        public List<EnterpriseInfo> GetEnterpriseList()
        {
            List<EnterpriseInfo> enterpriseList = new List<EnterpriseInfo>();

            // 主机构
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ConstString.FwkpRegistryKey);
            // Without the registry key, or without a tax number in it, the list ends with a single
            // empty EnterpriseInfo.
            if (key != null)
            {
                string taxNo = (string)key.GetValue(ConstString.FwkpCodeKey);
                if (taxNo != null)
                {
                    int machineNo = 0;
                    // A missing or non-numeric machine number counts as 0.
                    int.TryParse((string)key.GetValue(ConstString.FwkpMachineKey), out machineNo);
                    string areaCode = (string)key.GetValue(ConstString.FwkpOrgcodeKey);
                    string logPath = (string)key.GetValue(ConstString.FwkpLog);

                    enterpriseList.Add(new EnterpriseInfo
                    {
                        taxNo = taxNo, // 税号
                        machineNo = machineNo, // 机器码
                        areaCode = areaCode // 区划代码
                    });

                    // 子机构(新税务UKey客户端)
                    string[] subKeyNames = key.GetSubKeyNames();
                    // Each subkey is read by closing the previous handle and reopening at the full
                    // subkey path; the last subkey opened is the one closed after the loop.
                    foreach (var subKeyName in subKeyNames)
                    {
                        key.Close();
                        key = Registry.LocalMachine.OpenSubKey(ConstString.FwkpRegistryKey + "\\" + subKeyName);
                        string taxNoSub = (string)key.GetValue(ConstString.FwkpCodeKey);
                        int machineNoSub = 0;
                        int.TryParse((string)key.GetValue(ConstString.FwkpMachineKey), out machineNoSub);
                        string areaCodeSub = (string)key.GetValue(ConstString.FwkpOrgcodeKey);

                        // A subkey that repeats both the main tax number and the main machine
                        // number is skipped.
                        if (taxNoSub != taxNo || machineNoSub != machineNo)
                        {
                            // A new entry goes right after the last entry with the same tax
                            // number, or at the end if there is none; for example, list [A0, B0]
                            // plus subkey A1 gives [A0, A1, B0].
                            int lastIndex = enterpriseList.FindLastIndex(x => x.taxNo == taxNoSub);
                            if (lastIndex == -1)
                            {
                                lastIndex = enterpriseList.Count - 1;
                            }

                            enterpriseList.Insert(lastIndex + 1, new EnterpriseInfo
                            {
                                taxNo = taxNoSub, // 税号
                                machineNo = machineNoSub, // 机器码
                                areaCode = areaCodeSub // 区划代码
                            });
                        }
                    }


                    // The folder scan runs only when the registry holds a log path, because
                    // Directory.Exists returns false for null.
                    logPath = logPath == null ? null : Path.Combine(logPath, "HLwkups");
                    {
                        // 子机构(老税务UKey客户端)
                        if (Directory.Exists(logPath))
                        {
                            DirectoryInfo directory = new DirectoryInfo(logPath);
                            DirectoryInfo[] subDirectories = directory.GetDirectories("*.*", SearchOption.TopDirectoryOnly);
                            foreach (var subDirectory in subDirectories)
                            {
                                string taxNoSub2;
                                int machineNoSub2;
                                // Only folder names with exactly one dot are read, as tax number
                                // and machine number. For example, "ABC.2" gives tax number ABC
                                // and machine 2, and a non-numeric part after the dot gives 0.
                                if (subDirectory.Name.Split('.').Length == 2)
                                {
                                    taxNoSub2 = subDirectory.Name.Split('.')[0];
                                    machineNoSub2 = 0;
                                    int.TryParse(subDirectory.Name.Split('.')[1], out machineNoSub2);

                                    // Pairs already in the list are skipped. New ones take the
                                    // main entry's area code and are placed after the same tax
                                    // number in the same way as above.
                                    if (!enterpriseList.Any(x => x.taxNo == taxNoSub2 && x.machineNo == machineNoSub2))
                                    {
                                        int lastIndex = enterpriseList.FindLastIndex(x => x.taxNo == taxNoSub2);
                                        if (lastIndex == -1)
                                        {
                                            lastIndex = enterpriseList.Count - 1;
                                        }

                                        enterpriseList.Insert(lastIndex + 1, new EnterpriseInfo
                                        {
                                            taxNo = taxNoSub2, // 税号
                                            machineNo = machineNoSub2, // 机器码
                                            areaCode = areaCode // 区划代码
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                key.Close();
            }

            // The count is logged before the placeholder below is added.
            Trace.TraceInformation(ConstString.GetEnterpriseListSuccess, enterpriseList.Count);
            // 防止找不到用户信息
            if (enterpriseList.Count == 0)
            {
                // The placeholder has a null tax number, so HttpBLL.UploadInstallInfo sends
                // nothing for such a list.
                enterpriseList.Add(new EnterpriseInfo());
            }

            return enterpriseList;
        }

        /// <summary>
        /// 去除白名单用户信息
        /// </summary>
        public List<EnterpriseInfo> GetEnterpriseListNotWhite(List<EnterpriseInfo> enterpriseList, List<EnterpriseInfo> enterpriseListWhite)
        {
            // Returns the same list object when there is no white list. Otherwise it returns a new
            // list, in the original order, of entries whose tax number and machine number pair
            // appears nowhere in the white list.
            if (enterpriseListWhite == null || enterpriseListWhite.Count == 0)
            {
                return enterpriseList;
            }

            List<EnterpriseInfo> rst = new List<EnterpriseInfo>();
            foreach (var enterprise in enterpriseList)
            {
                if (enterpriseListWhite.FindIndex(x => x.taxNo == enterprise.taxNo && x.machineNo == enterprise.machineNo) < 0)
                {
                    rst.Add(enterprise);
                }
            }

            return rst;
        }

        /// <summary>
        /// 更新安装参数
        /// </summary>
        public string UpdateInitParam(string initParam, string appid)
        {
            // Each {appid} becomes the silent install parameter followed by the appid; with appid
            // X, "/a {appid}" becomes "/a " plus SilentInstallParam plus "X".
            if (initParam.Contains("{appid}"))
            {
                initParam = initParam.Replace("{appid}", ConstString.SilentInstallParam + appid);
            }

            return initParam;
        }
    }
}
