namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    using CalneVo.Interview.Data.Entities.Service.Net45;
    using CalneVo.Interview.Data.Entities.Service.Net45.Models;
    using CalneVo.Interview.Data.Service.EF.Contexts;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class AddRoleGroupAndNewPermissmions : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddRoleGroupAndNewPermissmions));
        string IMigrationMetadata.Id
        {
            get { return "201912131820447_RoleGroup"; }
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
