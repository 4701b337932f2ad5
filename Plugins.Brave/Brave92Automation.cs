/*
 * Reads the page URL of a Brave window through UI Automation and wraps it as a DocumentInfo. Its
 * path is Pane, Pane, Pane, Pane, ToolBar, Group, Edit, one Pane level deeper than
 * Brave89Automation. TestRules only reports whether that path resolves, while
 * GetDocumentFromProcess reads the Edit element's text and converts it with
 * BraveWindowHelpers.ToWebUri.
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
    public class Brave92Automation : IAutomationDocumentRetreiver
    {
        public Brave92Automation(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<Brave92Automation>();
            AutomationNodeRule[] rules = new AutomationNodeRule[]
            {
                new AutomationNodeRule(ControlType.Pane),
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
            _logger.LogDebug(ResourceStrings.GetString(8585));
            return _path.TestPath(windowHandle);
        }
        public DocumentInfo GetDocumentFromProcess(nint windowHandle)
        {
            // Text that ToWebUri cannot turn into a URI yields null instead of a document. A valid
            // URI gives its host as the group name and its full string as the document name, with
            // document type taken from resource string 8521.
            Uri uri = BraveWindowHelpers.ToWebUri(_path.GetTextValue(windowHandle));
            if (uri != null)
                return new DocumentInfo()
                {
                    DocumentGroupName = uri.Host,
                    DocumentName = uri.ToString(),
                    DocumentType = ResourceStrings.GetString(8521),
                };
            return null;
        }
        private readonly AutomationPath _path;
        private readonly ILogger<Brave92Automation> _logger;
    }
}
