/*
 * A website named by a CategoryTree message.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A website the category belongs to.
    /// </summary>
    public class CategoryTreeWebsiteDto
    {
        /// <summary>
        /// The website name.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }
}
