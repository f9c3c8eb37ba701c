/*
 * A settings category; a null FatherSettingCategoryId marks a top-level one, otherwise it names
 * the parent.
 */
namespace ERP.Database
{
    public class SettingCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? FatherSettingCategoryId { get; set; }
        public SettingCategory FatherSettingCategory { get; set; }
    }
}
