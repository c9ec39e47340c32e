/*
 * Holds one batch of labels sent by a hub session, with an optional template id, until it is
 * printed or declined. Complete reports the result back to the same session as a "print_result"
 * message that carries the batch id.
 */
using System.Collections.Generic;
using System.Linq;
using Talrivo.Desktop.Printing;
using Newtonsoft.Json.Linq;

namespace Talrivo.Desktop.Hub
{
    /// <summary>
    /// Oturumdan gelen toplu etiket basım talebi.
    /// </summary>
    public sealed class LabelBatchRequest
    {
        public LabelBatchRequest(
            HubSession session, string batchId, List<LabelItem> items, long? templateId = null)
        {
            Session = session;
            BatchId = batchId;
            Items = items;
            TemplateId = templateId;
        }

        public HubSession Session { get; }
        public string BatchId { get; }
        public List<LabelItem> Items { get; }
        public long? TemplateId { get; }

        /// <summary>Etiket adedi (kopyalarla).</summary>
        public int Count => Items.Sum(i => i.Copies);

        /// <summary>
        /// Basım sonucunu oturuma "print_result" olarak bildirir.
        /// </summary>
        public void Complete(bool accepted, int printed, string reason = null)
        {
            // The printed count is sent only when the batch is accepted. A declined batch sends a
            // reason instead, which defaults to "operator_declined".
            var result = new JObject { ["batchId"] = BatchId, ["accepted"] = accepted };
            if (accepted)
            {
                result["printed"] = printed;
            }
            else
            {
                result["reason"] = reason ?? "operator_declined";
            }
            Session.Send("print_result", result);
        }
    }
}
