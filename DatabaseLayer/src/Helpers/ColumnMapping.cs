using System.Runtime.CompilerServices;
using Dapper;
using DatabaseLayer.Models;

namespace DatabaseLayer.Helpers
{
    /// <summary>
    /// Registers ColumnAttributeTypeMapper with Dapper for every model with Column properties, when
    /// this assembly is loaded, so snake_case columns fill them on any connection.
    /// </summary>
    internal static class ColumnMapping
    {
        [ModuleInitializer]
        internal static void Register()
        {
            SqlMapper.SetTypeMap(typeof(Analyzer), new ColumnAttributeTypeMapper<Analyzer>());
            SqlMapper.SetTypeMap(typeof(Setting), new ColumnAttributeTypeMapper<Setting>());
            SqlMapper.SetTypeMap(typeof(SubTest), new ColumnAttributeTypeMapper<SubTest>());
            SqlMapper.SetTypeMap(typeof(SupportedDevice), new ColumnAttributeTypeMapper<SupportedDevice>());
            SqlMapper.SetTypeMap(typeof(TestData), new ColumnAttributeTypeMapper<TestData>());
            SqlMapper.SetTypeMap(typeof(TestList), new ColumnAttributeTypeMapper<TestList>());
            SqlMapper.SetTypeMap(typeof(User), new ColumnAttributeTypeMapper<User>());
            SqlMapper.SetTypeMap(typeof(UserPermission), new ColumnAttributeTypeMapper<UserPermission>());
        }
    }
}
