/*
 * Holds a failed installation step's name, the view to show and its error message, all set once by
 * the constructor.
 */
namespace Umbraco.Deploy.Cloud.Installations
{
    internal class StepError
    {
        public StepError(string stepName, string view, string message)
        {
            StepName = stepName;
            View = view;
            Message = message;
        }

        public string StepName { get; private set; }
        public string View { get; private set; }
        public string Message { get; private set; }
    }
}
