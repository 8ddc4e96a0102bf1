/*
 * Holds one OCR job as read from the job endpoints, with the recognized data kept as raw JSON in
 * Result.
 */
using System;
using InvoiceAI.Localization;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Infrastructure.Backend
{
    public sealed class OcrJobResult
    {
        public string Id;
        public string Status;
        public string Provider;
        public string Model;
        public JObject Result;
        public double? CostUsdMin;
        public double? CostUsdMax;
        public string ErrorCode;
        public string ErrorMessage;
        public DateTime CreatedAt;
        public DateTime? CompletedAt;

        /// <summary>
        /// Uses a case-sensitive exact match; null or any other status counts as not finished.
        /// </summary>
        public bool IsTerminal => Status == "succeeded" || Status == "failed";
    }
}
