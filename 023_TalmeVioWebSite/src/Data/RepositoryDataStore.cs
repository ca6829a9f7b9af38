/*
 * Implements the Google API IDataStore by saving each value as a JSON file in the repository's
 * user reports folder. File names come from GenerateStoredKey, which joins the value type's full
 * name with the key, and are then escaped by RepositoryController.EscapeFileName. The same key
 * stored under two types therefore gives two files. All work runs synchronously, and the returned
 * tasks are already complete.
 */
using Google.Apis.Json;
using System;
using System.Threading.Tasks;
using TalmeVio.Logging;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Repository;
using TalmeVio.Web.Core;
using TalmeVio.Web.Repository;

namespace TalmeVio.Web.Site.Data
{
    public class RepositoryDataStore : Google.Apis.Util.Store.IDataStore
    {
        private Web.Repository.Repository _repository;

        public RepositoryDataStore()
        {
            _repository = new Web.Repository.Repository();
        }

        public Task StoreAsync<T>(string key, T value)
        {
            // An empty or null key throws before any repository call, here and in the other keyed
            // methods.
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key MUST have a value");
            }

            var serialized = NewtonsoftJsonSerializer.Instance.Serialize(value);

            _repository.AddFile(_repository.UserReportsFolderPath, GetFileName(key, typeof(T)), serialized, FileFormats.None);

            return Task.Delay(0);
        }

        public Task DeleteAsync<T>(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key MUST have a value");
            }

            _repository.DeleteFile(_repository.UserReportsFolderPath, GetFileName(key, typeof(T)), FileFormats.None);

            return Task.Delay(0);
        }

        /// <summary>
        /// A missing file yields default(T) rather than an error. A read or JSON failure comes back
        /// as a faulted task instead of being thrown.
        /// </summary>
        public Task<T> GetAsync<T>(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key MUST have a value");
            }
            var tcs = new TaskCompletionSource<T>();

            var filename = GetFileName(key, typeof(T));

            if (_repository.FileExists(_repository.UserReportsFolderPath, filename, FileFormats.None))
            {
                try
                {
                    var fileText = _repository.OpenFileText(_repository.UserReportsFolderPath, filename, FileFormats.None);
                    tcs.SetResult(NewtonsoftJsonSerializer.Instance.Deserialize<T>(fileText));
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }
            else
            {
                tcs.SetResult(default(T));
            }
            return tcs.Task;
        }

        public Task ClearAsync()
        {
            return Task.Delay(0);
        }

        public static string GetFileName(string key, Type t)
        {
            return RepositoryController.EscapeFileName(GenerateStoredKey(key, t));
        }

        public static string GenerateStoredKey(string key, Type t)
        {
            // Backslashes in the key become underscores, e.g. key 'a\b' with System.String gives
            // 'System.String-a_b'.
            return string.Format("{0}-{1}", t.FullName, (key).Replace('\\', '_'));
        }
    }
}
