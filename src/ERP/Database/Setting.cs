/*
 * One row of the Settings table; AppSettings keys its Value as "{category name}.{Name}".
 */
namespace ERP.Database
{
    public class Setting
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public int SettingCategoryId { get; set; }
        public SettingCategory SettingCategory { get; set; }
    }
}
