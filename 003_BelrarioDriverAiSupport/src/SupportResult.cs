/*
 * Turns a session's "final_result" into display text, or gives null when any check fails. It
 * checks the schema, language, ids and task match, maps the resolution and restart values to
 * string keys, and joins three required text fields with the restart message.
 */
using System.Collections.Generic;

namespace Belrario.Driver.AiSupport
{
    internal sealed class SupportResult
    {
        internal int Id { get; private set; }
        internal string StatusKey { get; private set; }
        internal string Text { get; private set; }

        internal static SupportResult Parse(Dictionary<string, object> session, Strings strings)
        {
            Dictionary<string, object> result = Json.Object(session, "final_result");
            int id, resultTaskId, taskId;
            // The result's task_id must be positive and equal the session's task_id; a mismatch or
            // any unparsable id rejects the result.
            if (result == null || Json.Text(result, "status", "") != "available" ||
                Json.Text(result, "schema_version", "") != "1" ||
                Json.Text(result, "language", "") != strings.Language ||
                !int.TryParse(Json.Text(result, "id", ""), out id) || id <= 0 ||
                !int.TryParse(Json.Text(result, "task_id", ""), out resultTaskId) || resultTaskId <= 0 ||
                !int.TryParse(Json.Text(session, "task_id", ""), out taskId) || resultTaskId != taskId) return null;
            string state;
            switch (Json.Text(result, "resolution", ""))
            { case "resolved": state = "ResultResolved"; break; case "pending_verification": state = "ResultVerify"; break;
              case "not_resolved": state = "ResultNotResolved"; break; case "unknown": state = "ResultUnknown"; break; default: return null; }
            string restart;
            switch (Json.Text(result, "restart_required", ""))
            { case "yes": restart = "ResultRestartYes"; break; case "no": restart = "ResultRestartNo"; break;
              case "unknown": restart = "ResultRestartUnknown"; break; default: return null; }
            // Resolved or pending-verification outcomes need a completed task, and "resolved" is
            // accepted only when no restart is needed.
            if ((state == "ResultResolved" || state == "ResultVerify") && Json.Text(session, "task_status", "") != "completed") return null;
            if (state == "ResultResolved" && restart != "ResultRestartNo") return null;
            var parts = new List<string>();
            foreach (string key in new[] { "summary", "verification", "next_steps" })
            {
                object value;
                // Summary, verification and next_steps must each be a non-blank string of at most
                // 3000 characters, or the whole result is rejected.
                if (!result.TryGetValue(key, out value) || !(value is string) || string.IsNullOrWhiteSpace((string)value) || ((string)value).Length > 3000) return null;
                parts.Add((string)value);
            }
            parts.Add(strings[restart]);
            // A blank line separates the parts, and the restart message comes last.
            return new SupportResult { Id = id, StatusKey = state, Text = string.Join(System.Environment.NewLine + System.Environment.NewLine, parts) };
        }
    }
}
