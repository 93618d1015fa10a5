/*
 * Carries out two context-menu actions of the MAUI interface. One restarts the main fiscal-printer
 * loop through MainDeviceLoopManager, posting a localized status-bar message before the restart
 * and another if the restart throws. The other builds a ListView that shows the status-bar records
 * as rows of timestamp, small image and text.
 */
using ApplicationCommon.Localization;
using ApplicationCommon.Translations;
using NortaNor.Core.StatusBar;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NortaNor.Core.ContextMenu
{
    public class ContextMenuService
    {
        private readonly NLog.ILogger _logger;
        private readonly StatusBarService _statusBarService;
        private readonly ICustomStringLocalizer _customStringLocalizer;
        private readonly MainDeviceLoopManager _mainDeviceLoopManager;


        /// <summary>
        /// All four dependencies are required and checked for null here.
        /// </summary>
        public ContextMenuService( NLog.ILogger logger, StatusBarService statusBarService, ICustomStringLocalizer customStringLocalizer, MainDeviceLoopManager mainDeviceLoopManager)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _statusBarService = statusBarService ?? throw new ArgumentNullException(nameof(statusBarService));
            _customStringLocalizer = customStringLocalizer ?? throw new ArgumentNullException(nameof(customStringLocalizer));
            _mainDeviceLoopManager = mainDeviceLoopManager ?? throw new ArgumentNullException(nameof(mainDeviceLoopManager));

        }


        /// <summary>
        /// Declared async void, so callers cannot await it or observe its completion. Only
        /// exceptions raised inside the try block are handled here.
        /// </summary>
        internal async void RestartFiscalPrinterLoopContextAction(EventArgs e)
        {
            // The event arguments are serialized to JSON into the log entry.
            _logger.Info("OnRestartPaymentTerminal : " + JsonConvert.SerializeObject(e));
            // This message is posted before the restart begins, and no further message follows a
            // successful restart.
            await _statusBarService.ShowMessageOnStatusBar(_customStringLocalizer.GetString(Translations.RestartingFiscalPrinter));

            try
            {
                // The restart runs on a thread-pool thread so RestartMainFiscalLoop does not block
                // the UI thread. The task is awaited, so an error in the restart reaches the catch
                // below and shows on the status bar.
                await Task.Run(() =>
                {
                    _mainDeviceLoopManager.RestartMainFiscalLoop();
                });
                
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                await _statusBarService.ShowMessageOnStatusBar(_customStringLocalizer.GetString(Translations.ErrorWhileRestartingFiscalPrinter), false);
            }
        }

        internal ListView StatusBarExpandClickedContextAction()
        {
            // The records are read once, when the view is built, and this list becomes the
            // ItemsSource.
            List<StatusBarRecord> statusBarRecord = _statusBarService.GetStatusList();

            // The ItemTemplate factory runs whenever the ListView creates a cell, so the theme
            // check below is evaluated for each cell.
            ListView listView = new()
            {
                ItemTemplate = new(() =>
                {
                    // The two Auto columns size to the date and the image; the star column gives
                    // the text the remaining width.
                    var grid = new Grid()
                    {
                        ColumnDefinitions = new() {
                            new() { Width = GridLength.Auto },
                            new(){Width = GridLength.Auto },
                            new(){Width = new GridLength(1, GridUnitType.Star)}
                    },
                    };

                    var dateTextColor = Colors.Black;

                    // The date colour follows the app theme: white when the theme reads "Dark",
                    // black otherwise. Application.Current is taken as non-null here.
                    if (Application.Current!.RequestedTheme.ToString() == "Dark")
                    {
                        dateTextColor = Colors.White;
                    }
                    var dateCell = new Label() { TextColor = dateTextColor, Padding = new(5, 0) };
                    // White is only the starting text colour; the binding below replaces it with
                    // each record's Light property.
                    var itemName = new Label() { TextColor = Colors.White };

                    var orImage = new Microsoft.Maui.Controls.Image()
                    {
                        MaximumHeightRequest = 10,
                        MaximumWidthRequest = 10
                    };

                    // Timestamps render in yyyy-MM-dd HH:mm:ss form followed by three spaces,
                    // which pad the gap before the image column.
                    dateCell.SetBinding(Label.TextProperty, "DateTime", stringFormat: "{0:yyyy-MM-dd HH:mm:ss   }");
                    itemName.SetBinding(Label.TextProperty, "Text");
                    itemName.SetBinding(Label.TextColorProperty, "Light");

                    grid.SetColumn(dateCell, 0);
                    grid.SetColumn(orImage, 1);
                    grid.SetColumn(itemName, 2);

                    grid.Children.Add(dateCell);
                    grid.Children.Add(orImage);
                    grid.Children.Add(itemName);

                    return new ViewCell { View = grid };
                }),
                ItemsSource = statusBarRecord,
            };

            return listView;
        }
    }
}
