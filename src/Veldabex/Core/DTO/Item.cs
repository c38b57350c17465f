namespace Veldabex.Core.DTO
{
    /// <summary>The common data of a learning item, such as a training.</summary>
    public class Item
    {
        public string Title { get; set; }
        public int ItemTypeId { get; set; }
        public int LanguageId { get; set; }
        public string Description { get; set; }
        /// <summary>Education time in minutes.</summary>
        public int EducationTime { get; set; }
        public int? LearningTypeId { get; set; }
        public string LearningContent { get; set; }
        public int IsVisibleInEducationCard { get; set; }
    }
}
