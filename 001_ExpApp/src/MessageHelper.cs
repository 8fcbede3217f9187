/*
 * Fixed user-facing texts for alerts, prompts and hints.
 */
namespace ExpApp
{
    public static class MessageHelper
    {
        public const string WelcomeMessage = "Welcome to BridaVel! Snap your receipts, keep them in groups and export them when you need them.";
        public const string ConfirmationMessage = "Are you sure you want to delete it?";
        public const string NotLoggedInMessage = "You are not logged in. Please log in and try again.";
        public const string SessionExpiredMessage = "Your session has expired. Please log in again.";
        public const string AuthenticationCheckMsg = "Checking your login...";
        public const string RegistrationCheckMsg = "Checking your registration...";
        /// <summary>
        /// PurchaseHelper keeps its own pending-payment text in PurchaseErrorMessage, separate from
        /// this one.
        /// </summary>
        public const string PaymentPendingMessage = "Your Extraction Credit payment is still pending. Please try again when the payment is complete.";
        public const string CountrySpecificSettingsMsg = "Please choose the country of your receipts before extraction.";
        public const string ExtractionPerformanceMessage = "Extraction works best on clear, flat and well-lit receipts. Please check the extracted values.";
        public const string ExportReminderMessage = "Remember to export your receipts regularly.";
        /// <summary>
        /// Matches PinchToZoomContainer, where a double tap maximizes to 3x or resets a zoomed
        /// view.
        /// </summary>
        public const string DefaultActivityMessage = "Tap twice to maximize or recenter";
        public const string NoReceiptToExtractMessage = "There is no receipt image to extract. Please snap or load a receipt first.";
        public const string ImageRetakeReloadMessage = "The receipt image could not be saved. Please retake or reload it.";
        public const string ViewUsageGuideError = "Unable to open the page. Please check your internet connection and try again.";
        public const string NoEmailError = "Email is not supported on this device.";
        public const string LaunchEmailError = "Unable to open email. Please try again.";
    }
}
