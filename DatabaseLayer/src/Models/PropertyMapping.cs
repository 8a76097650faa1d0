/*
 * Lets Dapper bind query columns to properties by ColumnAttribute names, with ordinary name
 * matching as a fallback. ColumnAttributeTypeMapper builds a FallbackTypeMapper from two Dapper
 * maps: an attribute lookup first and DefaultTypeMap second. FallbackTypeMapper asks each map in
 * order and takes the first non-null answer.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace DatabaseLayer.Models
{
    public class ColumnAttributeTypeMapper<T> : FallbackTypeMapper
    {
        /// <summary>
        /// The lookup compares attribute names to the column name with case-sensitive string
        /// equality, so setting_name matches but Setting_Name does not and falls through to
        /// DefaultTypeMap; returning null when nothing matches is what triggers that fallback.
        /// </summary>
        public ColumnAttributeTypeMapper() : base(new SqlMapper.ITypeMap[]{
           new CustomPropertyTypeMap(typeof(T), (type, columnName) =>
                type.GetProperties().FirstOrDefault(prop =>
                    prop.GetCustomAttributes(false)
                        .OfType<ColumnAttribute>()
                        .Any(attr => attr.Name == columnName)
                ) ),
           new DefaultTypeMap(typeof(T))
        })
        {
        }
    }
    /// <summary>
    /// Column Attribute To Map Query Result Columns To Properties
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ColumnAttribute : System.Attribute
    {
        /// <summary>
        /// Create Attribute With Value
        /// </summary>
        /// <param name="name">Column Name In Query Results</param>

        public ColumnAttribute(string name)
        {
            // Blank names are rejected when the attribute is constructed, which happens when
            // reflection reads the property's attributes, as in the lookup above.
            if (String.IsNullOrWhiteSpace(name))
            {
                throw (new ArgumentException("Attribute should not be empty"));
            }
            Name = name;
        }
        /// <summary>
        /// Column Name In Query Results
        /// </summary>
        public string Name { get; set; }
    }

    public class FallbackTypeMapper : SqlMapper.ITypeMap
    {
        /// <summary>
        /// Order matters: earlier mappers win.
        /// </summary>
        private readonly IEnumerable<SqlMapper.ITypeMap> _mappers;

        public FallbackTypeMapper(IEnumerable<SqlMapper.ITypeMap> mappers)
        {
            _mappers = mappers;
        }

        public ConstructorInfo? FindConstructor(string[] names, Type[] types)
        {
            // Mappers that throw NotImplementedException are treated as having no answer; any
            // other exception stops the search and propagates.
            foreach (var mapper in _mappers)
            {
                try
                {
                    ConstructorInfo? result = mapper.FindConstructor(names, types);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (NotImplementedException)
                {
                }
            }
            // Null when no mapper finds a constructor.
            return null;
        }

        public SqlMapper.IMemberMap? GetConstructorParameter(ConstructorInfo constructor, string columnName)
        {
            foreach (var mapper in _mappers)
            {
                try
                {
                    SqlMapper.IMemberMap? result = mapper.GetConstructorParameter(constructor, columnName);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (NotImplementedException)
                {
                }
            }
            return null;
        }

        public SqlMapper.IMemberMap? GetMember(string columnName)
        {
            foreach (var mapper in _mappers)
            {
                try
                {
                    SqlMapper.IMemberMap? result = mapper.GetMember(columnName);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (NotImplementedException)
                {
                }
            }
            return null;
        }

        public ConstructorInfo? FindExplicitConstructor()
        {
            // There is no try here, so an exception from any mapper propagates; otherwise the
            // first non-null constructor wins.
            return _mappers
                .Select(mapper => mapper.FindExplicitConstructor())
                .FirstOrDefault(result => result != null);
        }
    }

}
