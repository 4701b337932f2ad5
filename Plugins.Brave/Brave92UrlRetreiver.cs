/*
 * Supplies web documents for Brave windows in a second version range, delegating the URL read to
 * Brave92Automation. It uses the same call order and caching as Brave89UrlRetreiver. Its lower
 * bound, NumericConstants.Get(17), is the upper bound of that retriever, so the two ranges meet
 * without overlapping.
 */
using System;
using Microsoft.Extensions.Logging;
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers;
using Plugins.Common;
using UIAComWrapper;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared;

namespace Plugins.Brave
{
    [DocumentRetreiver(CallOrder = 3, DocumentCacheOption = DocumentCacheOption.Medium)]
    public class Brave92UrlRetreiver : IDocumentRetreiver
    {

        public Brave92UrlRetreiver(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<Brave92UrlRetreiver>();
            _automation = new Brave92Automation(loggerFactory);
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            if (IsAcceptableProcess(application.ProcessName, application.ProductMajorPart, application.WindowTitle))
            {
                try
                {
                    return _automation.GetDocumentFromProcess(application.WindowHandle);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ResourceStrings.GetString(8622));
                }
            }
            return null;
        }

        /// <summary>
        /// A process is accepted when it is a Brave executable and its major version is at least
        /// Get(17) and below Get(11). A null version fails the lifted comparison and is rejected.
        /// </summary>
        private static bool IsAcceptableProcess(string executablePath, int? productMajorVersion, string windowTitle)
        {
            if (!BraveWindowHelpers.IsBraveProcess(executablePath))
                return false;
            if (!(productMajorVersion >= NumericConstants.Get(17)))
                return false;
            return productMajorVersion < NumericConstants.Get(11);
        }
        private readonly ILogger<Brave92UrlRetreiver> _logger;
        private readonly Brave92Automation _automation;
    }
}
