/*
 * Loads and saves the updater's state as JSON encrypted with SM4 in the file named by
 * ConstString.StorageFileName. GetStorage decrypts and parses the file, then fills any missing
 * parts with empty objects, so it never returns null; SetStorage does the reverse. Errors in
 * either direction are only traced and never reach the caller.
 */
using AutoUpdate.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace AutoUpdate.Utils
{
    class StorageHelper
    {
        public static StorageModel GetStorage()
        {
            StorageModel storageModel = null;
            try
            {
                if (File.Exists(ConstString.StorageFileName))
                {
                    string input = File.ReadAllText(ConstString.StorageFileName,Encoding.UTF8);
                    // The key must be the same as the one SetStorage uses, otherwise the decrypted
                    // text will not parse as the stored JSON.
                    string output = Sm4Helper.Decrypt(input, "SM4_KEY_PLACEHOLDER");
                    storageModel = JsonHelper.Deserialize<StorageModel>(output);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("StorageError: {0}", e.Message);
                Trace.TraceError("StorageError: {0}", e.StackTrace);
            }
            // A missing file, a decrypt or parse exception, and JSON that yields null all end here
            // with a fresh default model.
            if (storageModel == null)
            {
                storageModel = new StorageModel();
            }
            // Filling these two members lets callers use ThirdPartyVersion and CacheData without
            // null checks.
            if (storageModel.ThirdPartyVersion == null)
            {
                storageModel.ThirdPartyVersion = new Dictionary<string, string>();
            }
            if (storageModel.CacheData == null)
            {
                storageModel.CacheData = new StorageCacheDataModel();
            }
            return storageModel;
        }

        /// <summary>
        /// 写入更新状态文件
        /// </summary>
        public static void SetStorage(StorageModel storage)
        {
            // A failure in serializing, encrypting or writing is logged and swallowed, so the
            // caller gets no signal that the state was not saved.
            try
            {
                string json = JsonHelper.Serialize(storage);
                string output = Sm4Helper.Encrypt(json, "SM4_KEY_PLACEHOLDER");
                File.WriteAllText(ConstString.StorageFileName, output, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Trace.TraceError("SetStorage Error:{0}", e.Message);
                Trace.TraceError("SetStorage Error:{0}", e.StackTrace);
            }
        }
    }
}
