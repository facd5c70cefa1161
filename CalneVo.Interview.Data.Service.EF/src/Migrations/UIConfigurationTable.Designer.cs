namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class UIConfigurationTable : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(UIConfigurationTable));
        
        string IMigrationMetadata.Id
        {
            get { return "201509012051092_UIConfigurationTable"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
