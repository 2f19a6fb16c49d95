using EmbedIO;
using System;
using System.Threading.Tasks;
using MineLia.System.Exceptions;
using MineLia.Services;
using MineLia.Providers.i18n;

namespace MineLia.System.Helpers
{
    /// <summary>
    /// Handles device exceptions consistently across all API routers.
    /// Architecture Rules:
    /// 1. Pure helper - no context awareness (no SerialProcessingQueue, no MainWindow dependencies)
    /// 2. Uses device exception messages to explain issues
    /// 3. Automatically decides: call CancelFiscalReceiptAsync OR CancelNonFiscalReceiptAsync
    /// 4. Throws HttpException with detailed error info
    /// 5. Execution order: (1) try to cancel (if receipt open), capture result; (2) throw HttpException with error + cancel status
    /// </summary>
    public static class DeviceExceptionHandler
    {
        private delegate void ResponseCodeHandler(int responseCode, ref string message, ref bool shouldCancelFiscalReceipt);

        /// <summary>
        /// Handles device exceptions by optionally canceling the receipt and throwing a detailed HttpException.
        /// </summary>
        /// <param name="ex">The DeviceException that was caught</param>
        /// <param name="deviceCommandService">Device command service to use for canceling receipts</param>
        /// <param name="isFiscalReceipt">True if this is a fiscal receipt, false if non-fiscal</param>
        /// <param name="shouldCancelFiscalReceipt">Whether to cancel the receipt</param>
        /// <returns>Never returns - always throws HttpException</returns>
        public static async Task HandleDeviceExceptionAsync(
            DeviceException ex,
            DeviceCommandService deviceCommandService,
            bool isFiscalReceipt,
            bool shouldCancelFiscalReceipt)
        {
            // Only the fiscal/non-fiscal choice is forwarded; the cancel decision itself is the
            // caller's.
            // If we should cancel, do it now (before throwing HttpException)
            if (shouldCancelFiscalReceipt)
            {
                // When cancelling, this call always throws its own HttpException, so the plain
                // BadRequest below is reached only when no cancel was requested.
                await CancelReceiptAndThrowAsync(ex.Message, deviceCommandService, isFiscalReceipt);
            }

            // Always throw HttpException with detailed error info (fast, no hanging)
            throw HttpException.BadRequest(i18nProvider.GetMessage("RECEIPT_PRINTING_ERROR", ex.Message));
        }

        /// <summary>
        /// Safely attempts to cancel a receipt on error, suppressing any nested exceptions.
        /// Use when you're already in an exception handler and can't propagate new exceptions.
        /// </summary>
        public static async Task TryCancelReceiptOnErrorAsync(
            DeviceCommandService deviceCommandService,
            bool isFiscalReceipt,
            bool shouldCancelFiscalReceipt)
        {
            // Nothing is sent to the device when the caller says not to cancel.
            if (!shouldCancelFiscalReceipt)
                return;

            try
            {
                if (isFiscalReceipt)
                    await deviceCommandService.CancelFiscalReceiptAsync();
                else
                    await deviceCommandService.CancelNonFiscalReceiptAsync();
            }
            catch
            {
                // Suppress - already in error handler
            }
        }

        private static async Task CancelReceiptAndThrowAsync(
            string message,
            DeviceCommandService deviceCommandService,
            bool isFiscalReceipt)
        {
            try
            {
                if (isFiscalReceipt)
                {
                    await deviceCommandService.CancelFiscalReceiptAsync();
                    // Thrown inside the try on purpose: it is an HttpException, not a
                    // DeviceException, so it escapes the catch and carries the success text.
                    throw HttpException.BadRequest(i18nProvider.GetMessage("RECEIPT_PRINTING_ERROR_RECEIPT_CANCELLED_SUCCESSFULLY", message));
                }
                else
                {
                    await deviceCommandService.CancelNonFiscalReceiptAsync();
                    throw HttpException.BadRequest(i18nProvider.GetMessage("RECEIPT_PRINTING_ERROR_RECEIPT_CANCELLED_SUCCESSFULLY", message));
                }
            }
            catch (DeviceException cancelEx)
            {
                // Only DeviceException is rewrapped; any other failure during cancel propagates
                // unchanged.
                throw HttpException.BadRequest(i18nProvider.GetMessage("RECEIPT_PRINTING_ERROR_CANCELLING_RECEIPT_ERROR", message, cancelEx.Message));
            }
        }
    }
}
