/*
 * Carries out one JSON command sent by the add-in, parsed in the constructor. Handle needs both
 * the command and path keys and otherwise logs and returns. "Load new version" awaits the conflict
 * detection service's apply of pending changes for that path, then raises JsonEvent with "Apply
 * new changes". The receiver passes that event on so a confirmation goes back to the add-in. Other
 * known commands are only logged.
 */
using Newtonsoft.Json.Linq;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Receiver
{
    public class AddinIpcCommandHandler : IAddinIpcCommandHandler
    {
        private static readonly string LogTag = "[AddinIpcCommandHandler]";
        private readonly JObject jsonObject;
        private readonly ILogger logger;
        private readonly IConflictDetectionService conflictDetectionService;
        public event EventHandler<JsonEventArgs> JsonEvent;

        public AddinIpcCommandHandler(ILogger logger, string stringJson, IConflictDetectionService conflictDetectionService) {
            this.logger = logger;
            jsonObject = JObject.Parse(stringJson);
            this.conflictDetectionService = conflictDetectionService;
        }

        public async Task Handle() {
            // Because of the short-circuit, path is not read when command is missing.
            if (!TryGetString("command", out var command) || !TryGetString("path", out string filePath)) {
                logger.Error(LogTag + " Error when executing command, command key  or file path key is not found");
                return;
            }

            switch (command) {
                case "Load new version":
                    logger.Info(LogTag + " User has chosen Reload command");
                    await conflictDetectionService.ApplyPendingAddinChanges(filePath);
                    // Raised only after the changes have been applied, so the confirmation follows
                    // the work.
                    JsonEvent?.Invoke(this, new JsonEventArgs(filePath, "Apply new changes"));
                    break;
                case "Continue":
                    logger.Info(LogTag + " User has chosen Continue command");
                    break;
                case "None":
                    logger.Info(LogTag + " User has not chosen a command or module does not contain file path");
                    break;
                default:
                    logger.Error(LogTag + " An invalid command has been submitted");
                    break;
            }
        }
        /// <summary>
        /// Returns true whenever the key exists, even if its JSON value is null, in which case
        /// value becomes null.
        /// </summary>
        private bool TryGetString(string key, out string value) {
            value = string.Empty;
            JToken token;
            if (jsonObject.TryGetValue(key, out token)) {
                value = (string)token;
                return true;
            }
            return false;
        }
    }
}
