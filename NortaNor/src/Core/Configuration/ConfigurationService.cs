/*
 * Answers an update-configuration command from the message queue. It asks
 * DeviceConfigurationUpdateService to update, posts a localized outcome on the status bar and
 * returns the serialized reply bytes. A true result from the update gives a success reply. A false
 * result gives a failure reply carrying a localized error text. An exception is logged and gives a
 * failure reply with the configuration-check error text.
 */
using ApplicationCommon.InternalApi.HotelOnline;
using ApplicationCommon.Localization;
using ApplicationCommon.Translations;
using NortaNor.Core.StatusBar;
using LiteDB;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NLog;
using RabbitMQCommunication.Commands;
using RabbitMQCommunication.Common;
using RabbitMQCommunication.DTOs;
using System;
using System.Threading.Tasks;

namespace NortaNor.Core.Configuration
{
    /// <summary>
    /// Handles update-configuration commands that arrive over the message queue and answers each
    /// one with a serialized UpdateConfigurationResult message.
    /// </summary>
    public class ConfigurationService
    {
        private NLog.Logger _fiscalPrinterLogger = LogManager.GetLogger("FiscalPrinterLogger");
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly ICustomStringLocalizer _customStringLocalizer;
        /// <summary>
        /// Holds the localized error text of the most recent failure; it is written only in the
        /// catch of onUpdateConfiguration and read straight after.
        /// </summary>
        private string? _errorMessage;
        private readonly DeviceConfigurationUpdateService _deviceConfigurationUpdateService;
        private readonly StatusBarService _statusBarService;

        public ConfigurationService(ILogger<ConfigurationService> logger, ICustomStringLocalizer customStringLocalizer, DeviceConfigurationUpdateService deviceConfigurationUpdateService, StatusBarService statusBarService)
        {
            // Only the logger and the localizer are checked for null; the update and status-bar
            // services are stored as given.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _customStringLocalizer = customStringLocalizer ?? throw new ArgumentNullException(nameof(customStringLocalizer));
            _deviceConfigurationUpdateService = deviceConfigurationUpdateService;
            _statusBarService = statusBarService;
        }

        /// <summary>
        /// Every path that returns sends an UpdateConfigurationResult with the incoming client and position tokens and
        /// the command's CommandId, so the sender can match the reply to its command.
        /// </summary>
        internal async Task<byte[]> onUpdateConfiguration(RabbitMQMessage<object> message)
        {
            // The command is deserialized before the try block, so a payload that fails to
            // deserialize throws out of the method instead of producing a failure reply. Only its
            // CommandId is used afterwards.
            UpdateConfigurationCommand command = JsonConvert.DeserializeObject<UpdateConfigurationCommand>(message.Value.Object.ToString());
            try
            {
                // A false return is not treated as an exception: it falls through to the failure
                // reply below rather than the catch.
                if (await _deviceConfigurationUpdateService.UpdateConfiguration())
                {
                    // The status text is two localized parts joined with " - ", and the same
                    // pattern is used on the failure path.
                    string onUpdateMessage = _customStringLocalizer.GetString(Translations.UpdateConfiguration) + " - " + _customStringLocalizer.GetString(Translations.Successout);
                    await _statusBarService.ShowMessageOnStatusBar(onUpdateMessage, true);
                    return new RabbitMQMessage<ResultDTO>(message.Value.ClientToken, message.Value.PositionToken, RabbitMQCommandType.UpdateConfigurationResult, new ResultDTO(command.CommandId, true)).Serialize();
                }

                // On this path the status bar shows the StartingTomororo translation, while the
                // reply carries the AnErrorOccurred text as its error message.
                string manualMessage = _customStringLocalizer.GetString(Translations.UpdateConfiguration) + " - " + _customStringLocalizer.GetString(Translations.StartingTomororo);
                await _statusBarService.ShowMessageOnStatusBar(manualMessage, true);

                return new RabbitMQMessage<ResultDTO>(message.Value.ClientToken, message.Value.PositionToken, RabbitMQCommandType.UpdateConfigurationResult, new ResultDTO(command.CommandId, false, _customStringLocalizer.GetString(Translations.AnErrorOccurred))).Serialize();


            }
            catch (Exception ex)
            {
                _errorMessage = _customStringLocalizer.GetString(Translations.ErrorCheckingConfiguration);
                // The exception goes to the Microsoft logger, with the localized text as the
                // structured message value.
                _logger.LogError(ex, "{message}", _errorMessage);
                return new RabbitMQMessage<ResultDTO>(message.Value.ClientToken, message.Value.PositionToken, RabbitMQCommandType.UpdateConfigurationResult, new ResultDTO(command.CommandId, false, _errorMessage)).Serialize();
            }
        }
    }
}
