/*
 * Reads a URL-like value from a Brave window through UI Automation and turns it into a
 * DocumentInfo. The constructor builds one fixed path, Pane, Pane, Pane, ToolBar, Group, Edit.
 * TestRules checks whether that path exists, and GetDocumentFromProcess reads the Edit element's
 * text and converts it with BraveWindowHelpers.ToWebUri.
 */
using System;
using Microsoft.Extensions.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Resolvers;
using UIAComWrapper;
using Plugins.Common;

namespace Plugins.Brave
{
    public class Brave89Automation : IAutomationDocumentRetreiver
    {
        public Brave89Automation(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<Brave89Automation>();
            AutomationNodeRule[] rules = new AutomationNodeRule[]
            {
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.ToolBar),
                new AutomationNodeRule(ControlType.Group),
                new AutomationNodeRule(ControlType.Edit),
            };
            _path = new AutomationPath(rules, _logger, true);
        }

        public bool TestRules(nint windowHandle)
        {
            _logger.LogDebug(ResourceStrings.GetString(8280));
            return _path.TestPath(windowHandle);
        }
        public DocumentInfo GetDocumentFromProcess(nint windowHandle)
        {
            // When ToWebUri returns null, no document is reported. Otherwise the host becomes the
            // group, so a URI whose host is example.com is grouped under example.com, and the full
            // URI string is the document name.
            Uri uri = BraveWindowHelpers.ToWebUri(_path.GetTextValue(windowHandle));
            if (uri != null)
                return new DocumentInfo()
                {
                    DocumentGroupName = uri.Host,
                    DocumentName = uri.ToString(),
                    DocumentType = ResourceStrings.GetString(8864),
                };
            return null;
        }
        private readonly AutomationPath _path;
        private ILogger<Brave89Automation> _logger;
    }
}
