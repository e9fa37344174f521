/*
 * Keeps one current QR link string, built from a task id and account name. The constructor loads
 * these values from QRData.json in the plugin's data-storage folder. GenerateNewQR fetches fresh
 * task info from PyrusApiManager, saves it to the same file and rebuilds the link. GetQR returns
 * the cached link.
 */
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Communication;
using System;
using Newtonsoft.Json;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Models;

namespace Resto.Front.Api.PyrusTaskServiceWindowPlugin
{
    public class QRService
    {
        private readonly PyrusApiManager _api;

        private readonly PluginLogger _logger = new PluginLogger(nameof(QRService));

        private const string QR_DATA_FILE_NAME = "QRData.json";

        private readonly object _lock = new object();
        /// <summary>
        /// A field initializer, so the path is resolved when the service is constructed and is used
        /// by every later load and save.
        /// </summary>
        private readonly string _qrDataFilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), QR_DATA_FILE_NAME);

        private string _currentQR;

        /// <summary>
        /// Read through the settings object on every access, not stored in a field.
        /// </summary>
        private string _qrTemplate => Properties.Settings.Default.qr_template;

        public QRService(PyrusApiManager api)
        {
            _api = api;

            lock (_lock)
            {
                var data = LoadQRData();
                _currentQR = BuildQRLink(data);
            }
        }

        /// <summary>
        /// For example, with qrData.taskId 42 and accountName "a b", the text {taskId} in the
        /// template becomes 42 and {accountName} becomes a%20b. A null accountName is inserted as
        /// an empty string, and a null qrData or an empty template gives a null link.
        /// </summary>
        private string BuildQRLink(QRData qrData)
        {
            if (qrData == null)
                return null;

            var template = _qrTemplate;

            if (string.IsNullOrEmpty(template))
                return null;

            template = template.Replace("{taskId}", qrData.taskId.ToString());
            template = template.Replace("{accountName}", Uri.EscapeDataString(qrData.accountName ?? string.Empty));

            return template;
        }

        private QRData LoadQRData()
        {
            try
            {
                if (!File.Exists(_qrDataFilePath))
                    return null;

                var fileContent = File.ReadAllText(_qrDataFilePath);

                _logger.Info($"Load '{fileContent}' from file: {_qrDataFilePath}");

                // Uses Newtonsoft's default settings; a read or parse failure is logged, and null
                // is returned.
                return JsonConvert.DeserializeObject<QRData>(fileContent);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on load qr from file: '{_qrDataFilePath}'", ex);
            }

            return null;
        }
        private void SaveQRData(QRData qrData)
        {
            try
            {
                var content = JsonConvert.SerializeObject(qrData);
                // SaveQRData logs its own failures and does not throw, so the link below is
                // rebuilt even if the file was not written.
                File.WriteAllText(_qrDataFilePath, content);

                _logger.Info($"Save '{content}' to file: {_qrDataFilePath}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on save qr data to file: '{_qrDataFilePath}'", ex);
            }
        }

        public string GenerateNewQR()
        {
            try
            {
                if (_api == null)
                {
                    _logger.Error($"Api client is null");
                    return null;
                }

                var task = _api.GetTaskInfo();

                if(task == null)
                {
                    _logger.Error($"Task from pyrus is null");
                    return null;
                }

                // Built only after a non-null task comes back, so any earlier failure leaves the
                // previous link in _currentQR.
                var qrData = new QRData
                {
                    accountName = task.AccountName,
                    taskId = task.Id
                };

                // The file write and the field update happen together under the same lock the
                // constructor used.
                lock (_lock)
                {
                    SaveQRData(qrData);

                    _currentQR = BuildQRLink(qrData);

                    _logger.Info($"New Qr: {_currentQR}");

                    return GetQR();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on generate new QR", ex);
                // Any exception, including one from GetTaskInfo, yields null and keeps the
                // previous link.
                return null;
            }
        }

        public string GetQR()
        {
            return _currentQR;
        }
    }
}
