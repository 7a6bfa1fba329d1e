/*
 * A link to an image, paired with a content ID.
 */
namespace Galravia.Communication.Models.Emails
{
    public class InlineImage
    {
        public string ContentID { get; set; }
        public string Link { get; set; }
    }
}
