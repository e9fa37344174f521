using System.Linq;
using Resto.Front.Api.callaTix.Communication;
using Resto.Front.Api.callaTix.Http.Models;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;

namespace Resto.Front.Api.PyrusTaskServiceWindowPlugin.Communication
{
    /// <summary>
    /// Finds the restaurant's helpdesk task in Pyrus: signs in, finds the form by name and its
    /// fields, then takes the first task whose account id field equals the restaurant's CRM id.
    /// </summary>
    public class PyrusApiManager
    {
        private readonly PyrusApiClient _client = new PyrusApiClient(nameof(PyrusApiClient));

        private readonly PluginLogger _logger = new PluginLogger(nameof(PyrusApiManager));

        /// <summary>
        /// Returns null when the form, its account id field or the task is not found; a failed
        /// sign-in or request throws.
        /// </summary>
        public TaskInfo GetTaskInfo()
        {
            var settings = Properties.Settings.Default;

            var auth = _client.Auth(settings.pyrus_auth_url, settings.pyrus_login, settings.pyrus_security_key);

            var form = _client.GetForms(UrlHelper.CombineUrl(auth.ApiUrl, "forms")).Forms?
                .FirstOrDefault(f => f.Name == settings.form_name);
            var accountIdField = form?.Fields?.FirstOrDefault(f => f.Name == settings.account_id_field_name);
            if (accountIdField == null)
            {
                _logger.Warn($"Form '{settings.form_name}' with field '{settings.account_id_field_name}' not found");
                return null;
            }

            var task = _client.GetTasks(UrlHelper.CombineUrl(auth.ApiUrl, $"forms/{form.Id}/register"),
                settings.crm_id, accountIdField.Id).Tasks?.FirstOrDefault();
            if (task == null)
            {
                _logger.Warn($"No task with '{settings.account_id_field_name}' = '{settings.crm_id}'");
                return null;
            }

            return new TaskInfo
            {
                Id = task.Id,
                AccountName = task.Fields?.FirstOrDefault(f => f.Name == settings.account_name_field_name)?.Value?.ToString()
            };
        }
    }

    public class TaskInfo
    {
        public long Id { get; set; }
        public string AccountName { get; set; }
    }
}
