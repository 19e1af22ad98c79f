/*
 * Describes how a customer's signature looks: template identity, optional font settings and a list
 * of per-page displays.
 */
using System.Collections.Generic;

namespace Solrabex.Hsm.Domain.Models
{
    public class SignatureAppearance
    {
        public int SignatureAppearanceId { get; set; }
        public string CustomerCode { get; set; }
        public string TemplateCode { get; set; }
        public string TemplateName { get; set; }
        public string FontName { get; set; }
        /// <summary>
        /// Nullable, so the font size can be left unspecified.
        /// </summary>
        public double? FontSize { get; set; }
        /// <summary>
        /// Not initialised here, so it stays null until assigned.
        /// </summary>
        public List<SignatureAppearancePage> PageDisplays { get; set; }
    }
}
