// Replacement of the Pyrus API used by 001+003: POST auth {login, security_key} gives {access_token, api_url}
// (api_url points back here); GET v4/forms and GET v4/forms/{id}/register?fld{N}=eq.{value} need the bearer token.
// It keeps forms and tasks; one form with an account id and an account name field and one task are seeded from
// the settings Pyrus.login, .security_key, .form_name, .account_id_field_name, .account_name_field_name,
// .task_id, .crm_id, .account_name.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class Pyrus : HttpService
    {
        public class Field
        {
            public int id;
            public string type = "text";
            public string name;
            public string value;
        }

        public class Form
        {
            public int id;
            public string name;
            public List<Field> fields = new List<Field>();
        }

        public class Task
        {
            public long id;
            public int form_id;
            public List<Field> fields = new List<Field>();
        }

        public readonly List<Form> Forms = new List<Form>();
        public readonly List<Task> Tasks = new List<Task>();
        private readonly HashSet<string> tokens = new HashSet<string>();

        /// <summary>The form and task named by the settings, made on the first request.</summary>
        private void Seed()
        {
            if (Forms.Count > 0) return;
            var form = new Form { id = 1, name = Setting("form_name") };
            form.fields.Add(new Field { id = 1, name = Setting("account_id_field_name") });
            form.fields.Add(new Field { id = 2, name = Setting("account_name_field_name") });
            Forms.Add(form);
            lock (Tasks)
                Tasks.Add(new Task
                {
                    id = long.Parse(Setting("task_id")),
                    form_id = form.id,
                    fields =
                    {
                        new Field { id = 1, name = form.fields[0].name, value = Setting("crm_id") },
                        new Field { id = 2, name = form.fields[1].name, value = Setting("account_name") }
                    }
                });
        }

        protected override Reply Handle(string method, string path, NameValueCollection query, NameValueCollection headers, string body)
        {
            Seed();
            var parts = path.Trim('/').Split('/');
            if (method == "POST" && parts.Last() == "auth")
            {
                var request = JObject.Parse(body);
                if ((string)request["login"] != Setting("login") || (string)request["security_key"] != Setting("security_key"))
                    return Reply.Json(new { error = "Invalid credentials", error_code = "invalid_credentials" }, 401);
                var token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                return Reply.Json(new { access_token = token, api_url = Prefix + "v4/" });
            }
            var authorization = headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring("Bearer ".Length)))
                return Reply.Json(new { error = "Access token is invalid", error_code = "token_not_valid" }, 401);
            if (method != "GET" || parts.Length < 2 || parts[0] != "v4" || parts[1] != "forms")
                return Reply.NotFound();
            if (parts.Length == 2)
                return Reply.Json(new { forms = Forms });
            if (parts.Length == 4 && parts[3] == "register" && int.TryParse(parts[2], out var formId))
            {
                lock (Tasks)
                    return Reply.Json(new { tasks = Tasks.Where(t => t.form_id == formId && Matches(t, query)).ToList() });
            }
            return Reply.NotFound();
        }

        /// <summary>Each filter fld{N}=eq.{value} keeps the tasks whose field N holds the value.</summary>
        private static bool Matches(Task task, NameValueCollection query)
        {
            foreach (var key in query.AllKeys.Where(k => k != null && k.StartsWith("fld")))
            {
                var filter = query[key];
                var value = task.fields.FirstOrDefault(f => "fld" + f.id == key)?.value;
                if (!filter.StartsWith("eq.") || value != filter.Substring("eq.".Length))
                    return false;
            }
            return true;
        }
    }
}
