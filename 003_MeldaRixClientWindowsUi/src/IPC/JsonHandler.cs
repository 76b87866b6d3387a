/*
 * Parses one JSON request string and turns its "command" into a JSON response string built by
 * JsonResponseSerializer. The constructor parses the text at once and throws on invalid JSON; Run
 * then dispatches under a lock shared by every instance. Four commands are handled here by reading
 * typed values through the TryGet helpers. Any other command is forwarded to the context-menu
 * action handler along with the request's local path or paths. Missing or malformed fields are
 * answered with an error SfResult, not an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LitJson2;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Cbfs.Conflict;

namespace MeldaRix.Client.Windows.Ui.IPC
{
    internal class JsonHandler
    {
        /// <summary>
        /// Built once, since the invalid-protocol reply never changes.
        /// </summary>
        private static readonly string InvalidProtocolJson = JsonResponseSerializer.FromResult(SfResult.SfError_InvalidProtocol);

        /// <summary>
        /// Static, so requests from all instances run one at a time, including the blocking waits
        /// on async services made inside Run.
        /// </summary>
        private static readonly object RunLock = new object();

        private readonly string LogTag = "[JsonHandler]";

        private readonly ILogger logger;

        private readonly IContextMenuActionHandler contextMenuActionHandler;

        private readonly IConnectionService connectionService;

        /// <summary>
        /// Resolved through the service locator on first use by this instance, not at construction.
        /// </summary>
        private readonly Lazy<IContextMenuActionService> actionService =
            new Lazy<IContextMenuActionService>(() => ServiceLocator.Current.GetInstance<IContextMenuActionService>());

        private readonly Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy;

        private readonly JsonData jsonObject;

        private const string LocalPathKey = "localPath";

        private const string LocalPathsKey = "localPaths";

        private const string FileUriKey = "fileUri";

        private const string SimulateOfflineModeKey = "simulateOfflineMode";

        private const string SetAutoConflictResolutionTypeKey = "fileConflictResolutionType";

        public JsonHandler(
            string jsonString,
            ILogger logger,
            IContextMenuActionHandler contextMenuActionHandler,
            IConnectionService connectionService,
            Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy)
        {
            this.logger = logger;
            this.contextMenuActionHandler = contextMenuActionHandler;
            this.connectionService = connectionService;
            this.autoConflictResolutionLazy = autoConflictResolutionLazy;
            jsonObject = ParseJson(jsonString);
        }

        /// <summary>
        /// Example: {"command":"X","localPaths":["C:\\a","C:\\b"]} runs X on both paths, while
        /// {"command":"X"} with neither path key returns the invalid-protocol reply.
        /// </summary>
        public string Run()
        {
            lock (RunLock)
            {
                // A missing or non-string "command" value fails here.
                if (!TryGetString("command", out var command))
                {
                    logger.Trace($"{LogTag} Run: Invalid JSON Protocol. Command key error.");
                    return InvalidProtocolJson;
                }

                logger.Trace($"{LogTag} Starting IpcCommand: {command}");
                
                switch (command)
                {
                    case "GetAllowedActions": return GetAllowedActions();
                    case "ResolvePath": return ResolvePath();
                    case "SimulateOfflineMode": return SimulateOfflineMode();
                    case "SetAutoConflictResolutionType": return SetAutoConflictResolutionType();
                }

                // A non-empty localPaths array wins; otherwise the command gets a one-item list
                // holding localPath, which is read only when localPaths is absent or unreadable.
                // GetResult blocks while the lock is held.
                MountPointPath localPath = default;
                return TryGetLocalPathList(out var localPaths) || TryGetLocalPath(out localPath)
                    ? contextMenuActionHandler.ExecuteCommand(command, localPaths?.Any() != true ? new List<MountPointPath> { localPath } : localPaths).GetAwaiter().GetResult()
                    : InvalidProtocolJson;
            }
        }

        /// <summary>
        /// Attempts to reads the "localPath" value from the JSON object.
        /// </summary>
        private bool TryGetLocalPath(out MountPointPath localPath)
        {
            if (TryGetString(LocalPathKey, out var localPathStr))
            {
                localPath = new MountPointPath(localPathStr);
                return true;
            }

            localPath = default;
            return false;
        }

        /// <summary>
        /// Attempts to read a String value from the JSON object.
        /// </summary>
        private bool TryGetString(string key, out string value)
        {
            // Set before the try so callers get an empty string, not null, whenever this returns
            // false.
            value = string.Empty;
            try
            {
                // A missing key returns false without logging; a value that is not a string makes
                // the cast below throw, which is logged and also returns false.
                if (!jsonObject.Keys.Contains(key))
                {
                    return false;
                }

                value = (string)jsonObject[key];
            }
            catch (Exception ex)
            {
                logger.Trace(ex, $"{LogTag} TryGetString: Key not found in Json object.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to read a Uri value from the JSON object.
        /// </summary>
        private bool TryGetUri(string key, out Uri value)
        {
            if (TryGetString(key, out var fileUriStr))
            {
                try
                {
                    // The Uri constructor requires an absolute URI; a relative or malformed string
                    // throws, is logged, and ends as false with a null value.
                    value = new Uri(fileUriStr);
                    return true;
                }
                catch (Exception ex)
                {
                    logger.Trace(ex, $"{ LogTag} Unable to parse uri from string: {fileUriStr}");
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Attempts to read an Int32 value from the JSON object.
        /// </summary>
        private bool TryGetInt32(string key, out int value)
        {
            value = 0;
            try
            {
                // There is no key check here: the try/catch turns a missing key and a non-integer
                // value alike into false with value 0.
                value = (int)jsonObject[key];
            }
            catch (Exception ex)
            {
                logger.Trace(ex, $"{LogTag} TryGetInt32: Error retrieving '{key}' from Json object.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to read Bool value from the JSON object.
        /// </summary>
        private bool TryGetBool(string key, out bool value)
        {
            value = false;
            try
            {
                // Same pattern as TryGetInt32: any failure gives false and value false, so only a
                // real JSON boolean succeeds.
                value = (bool)jsonObject[key];
            }
            catch (Exception ex)
            {
                logger.Trace(ex, $"{LogTag} TryGetBool: Error retrieving '{key}' from Json object.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to parse a List of String objects from a Json object.
        /// </summary>
        /// <returns>Boolean indicating success or filure to parse a list of string objects</returns>
        private bool TryGetLocalPathList(out List<MountPointPath> localPaths)
        {
            if (TryGetStringList(LocalPathsKey, out var localPathsStr))
            {
                // Each string becomes a MountPointPath, keeping the array order.
                localPaths = localPathsStr.Select(p => new MountPointPath(p)).ToList();
                return true;
            }
            else
            {
                // On failure callers get a new empty list, dropping any entries TryGetStringList
                // had read before it failed.
                localPaths = new List<MountPointPath>();
                return false;
            }
        }

        /// <summary>
        /// Attempts to parse a List of String objects from a Json object.
        /// </summary>
        private bool TryGetStringList(string key, out List<string> values)
        {
            values = new List<string>();
            try
            {
                if (!jsonObject.Keys.Contains(key))
                {
                    values = new List<string>();
                    return false;
                }

                // A non-array value or a non-string element throws here; entries already added
                // stay in values, but the method returns false.
                for (int i = 0; i < jsonObject[key].Count; i++)
                {
                    values.Add((string)jsonObject[key][i]);
                }
            }
            catch (Exception ex)
            {
                logger.Trace(ex, $"{LogTag} TryGetStringList: Key not found in Json object.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses a string representation of a JSON object into a JsonData instance.
        /// </summary>
        /// <param name="jsonString">String JSON.</param>
        /// <returns>JsonData instance</returns>
        private JsonData ParseJson(string jsonString)
        {
            try
            {
                return JsonMapper.ToObject(jsonString);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Unable to parse: {jsonString}");
                // Rethrown so the constructor fails and no handler exists for unparsable text.
                throw;
            }
        }

        /// <summary>
        /// Example: a missing localPaths key gives InvalidProtocol, and "localPaths": [] gives
        /// MissingPath.
        /// </summary>
        private string GetAllowedActions()
        {
            if (!TryGetLocalPathList(out List<MountPointPath> localPaths))
            {
                return JsonResponseSerializer.FromAllowedAction(SfResult.SfError_InvalidProtocol, ContextMenuAction.Unspecified);
            }

            if (localPaths.Count == 0)
            {
                return JsonResponseSerializer.FromAllowedAction(SfResult.SfError_MissingPath, ContextMenuAction.Unspecified);
            }

            // Result blocks on the async service call.
            ContextMenuAction allowedActions = actionService.Value.GetAllowedActions(localPaths).Result;

            logger.Trace($"{LogTag} Allowed actions: {allowedActions}.");
            return JsonResponseSerializer.FromAllowedAction(SfResult.SfSuccess, allowedActions);
        }

        private string ResolvePath()
        {
            Uri fileUri = null;

            try
            {
                // A missing or unparsable fileUri gets the same UnableToResolvePath reply with an
                // empty path as an exception from the service.
                if (!TryGetUri(FileUriKey, out fileUri))
                {
                    logger.Error($"{LogTag} Expected key '{FileUriKey}' missing from payload: {jsonObject}");
                    return JsonResponseSerializer.FromPath(SfResult.SfError_UnableToResolvePath, String.Empty);
                }

                return JsonResponseSerializer.FromPath(SfResult.SfSuccess, actionService.Value.ResolvePath(fileUri));
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Unable to resolve path for uri: '{fileUri}', message: {ex.Message}");
                return JsonResponseSerializer.FromPath(SfResult.SfError_UnableToResolvePath, String.Empty);
            }
        }

        private string SimulateOfflineMode()
        {
            var simulateOflineMode = false;

            try
            {
                // The value is applied through the concrete ConnectionService type, so another
                // IConnectionService implementation makes the cast throw and produces the error
                // reply.
                if (TryGetBool(SimulateOfflineModeKey, out simulateOflineMode))
                {
                    ((ConnectionService)connectionService).SimulateOfflineMode = simulateOflineMode;
                    // FromPath with an empty path doubles as a plain success reply.
                    return JsonResponseSerializer.FromPath(SfResult.SfSuccess, String.Empty);
                }
                else
                {
                    logger.Error(LogTag + " Could not set value of simulate offline");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Unable to simulate offline mode, message: " + ex.Message);
            }

            return JsonResponseSerializer.FromPath(SfResult.SfError_UnableToSimulateOfflineMode, String.Empty);
        }

        private string SetAutoConflictResolutionType()
        {
            try
            {
                // Enum.TryParse accepts a member name or a numeric string, case-sensitively; an
                // empty or unknown name fails and falls to the error reply.
                if (TryGetString(SetAutoConflictResolutionTypeKey, out var payload) 
                    && Enum.TryParse(payload, out FileConflictResolutionType type))
                {
                    logger.Info($"{LogTag} AutoConflictReolutionType is set to {type}");
                    // The first access here creates the service through the Lazy.
                    autoConflictResolutionLazy.Value.ConfliguredResolutionType = type;
                    return JsonResponseSerializer.FromPath(SfResult.SfSuccess, String.Empty);
                }
                else
                {
                    logger.Error(LogTag + " Failed to set AutoConflictReolutionType");
                }      
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Unable to set AutoConflictReolutionType, message: " + ex.Message);
            }

            return JsonResponseSerializer.FromPath(SfResult.SfError_UnableToSetAutoConflictResolutionType, String.Empty);
        }
    }
}
