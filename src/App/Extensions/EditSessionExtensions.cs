/*
 * Submits an edit session with the plugin credentials, through the given operation service or,
 * when none is passed, through PluginContext.Operations.
 */
using Resto.Front.Api;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;

namespace Plugin.AutoClosing.App.Extensions
{
    public static class EditSessionExtensions
    {
        public static ISubmittedEntities SubmitChanges(this IEditSession editSession, IOperationService operationService = null)
        {
            try
            {
                return (operationService ?? PluginContext.Operations).SubmitChanges(editSession, PluginContext.Credentials);
            }
            catch (ConstraintViolationException e)
            {
                // Only ConstraintViolationException is caught. It is logged and turned into a null
                // result, so callers must check for null. Other exceptions propagate.
                PluginContext.Logger.ErrorFormat("Failed to apply changes from session: {0}", e.Message);
                return null;
            }
        }
    }
}
