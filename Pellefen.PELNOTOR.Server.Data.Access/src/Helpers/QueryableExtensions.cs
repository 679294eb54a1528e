using System.Linq.Expressions;
using Pellefen.PELNOTOR.Server.Data.Access.Types;

namespace Pellefen.PELNOTOR.Server.Data.Access.Helpers;

/// <summary>
/// Lets callers sort by a field name given as text instead of a typed lambda.
/// </summary>
public static class QueryableExtensions
{
    /// <summary>
    /// Converts property path string into expression.<br>
    /// Properties can be listed using dots.
    /// Example: Address.City
    /// </summary>
    /// <param name="propertyPath">Property name</param>
    /// <typeparam name="T">Type of the list elements</typeparam>
    /// <returns>Property expression</returns>
    /// <exception cref="ArgumentException">
    /// If property the order property does not contain field name for order by
    /// </exception>
    private static Expression<Func<T, object>> ToLambda<T>(string propertyPath)
    {
        try
        {
            // For the path "A.B" this builds x => (object)x.A.B. Each segment is resolved against
            // the type reached by the previous one.
            var parameter = Expression.Parameter(typeof(T), "x");
            Expression property = parameter;
            
            var paths = propertyPath.Split('.');
            foreach (var path in paths)
            {
                property = Expression.PropertyOrField(property, path);
            }
            
            // Convert boxes value-type fields, so one Func<T, object> shape serves every field.
            return Expression.Lambda<Func<T, object>>(
                Expression.Convert(property, typeof(object)),
                parameter
            );

        }
        catch (Exception)
        {
            // Any failure becomes an ArgumentException naming propertyPath. This includes an
            // unknown segment, an empty path and a null path.
            throw new ArgumentException($"Could not find field path '{propertyPath}'", nameof(propertyPath));
        }
    }
    
    /// <summary>
    /// Orders records in sequence in ascending order
    /// </summary>
    /// <param name="query">Records fetched from data base</param>
    /// <param name="propertyName">Field name to order</param>
    /// <typeparam name="T">Type of the list elements</typeparam>
    /// <returns>Ordered records</returns>
    private static IOrderedQueryable<T> OrderBy<T>(this IQueryable<T> query, string propertyName)
    {
        // The lambda argument binds to Queryable.OrderBy, not back to this string overload.
        return query.OrderBy(ToLambda<T>(propertyName));
    }
    
    /// <summary>
    /// Orders records in sequence in descending order
    /// </summary>
    /// <param name="query">Records fetched from data base</param>
    /// <param name="propertyName">Field name to order</param>
    /// <typeparam name="T">Type of the list elements</typeparam>
    /// <returns>Ordered records</returns>
    private static IOrderedQueryable<T> OrderByDescending<T>(this IQueryable<T> query, string propertyName)
    {
        return query.OrderByDescending(ToLambda<T>(propertyName));
    }
    
    /// <summary>
    /// Orders records in sequence based on order mode: ascending or descending
    /// </summary>
    /// <param name="query">Records fetched from data base</param>
    /// <param name="propertyName">Field name to order</param>
    /// <param name="orderMode">Order mode</param>
    /// <typeparam name="T">Type of the list elements</typeparam>
    /// <returns>Ordered records</returns>
    public static IOrderedQueryable<T> OrderByMode<T>(
        this IQueryable<T> query,
        string propertyName,
        OrderMode orderMode)
    {
        // Only ASC sorts ascending. DESC and any other value, including undefined enum values,
        // sort descending.
        return orderMode switch
        {
            OrderMode.ASC => query.OrderBy(propertyName),
            _ => query.OrderByDescending(propertyName)
        };
    }
}
