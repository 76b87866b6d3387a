/*
 * Holds one conflict notice for the add-in: text, file path, reason and the action names offered.
 * Values are set only through the constructor, and JsonSerializer.FromConflict writes Actions
 * under the key command.
 */
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Sender {
    public class ConflictMessage {
        public string Message { get; private set; }
        public string FilePath { get; private set; }
        public string ConflictReason { get; private set; }
        public List<string> Actions { get; private set; }
        public ConflictMessage(string message, string filePath, string conflictReason, List<string> actions) {
            FilePath = filePath;
            ConflictReason = conflictReason;
            Message = message;
            Actions = actions;
        }
    }
}
