// Stand-in for the two members of the EFCore.BulkExtensions package that the import calls (the package
// is not served by NuGet here): BulkConfig and DbContext.BulkInsertAsync. The insert is done with EF Core
// itself (AddRange + SaveChanges) inside the caller's open transaction, if any. Like the real bulk insert,
// it leaves the rows untracked; generated keys are read back only when SetOutputIdentity is set.
using Microsoft.EntityFrameworkCore;

namespace EFCore.BulkExtensions
{
    public class BulkConfig
    {
        public bool SetOutputIdentity { get; set; }

        public bool IncludeGraph { get; set; }
    }

    public static class DbContextBulkExtensions
    {
        public static async Task BulkInsertAsync<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null,
            Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default) where T : class?
        {
            if (entities.Count == 0) return;
            var key = context.Model.FindEntityType(type ?? typeof(T))?.FindPrimaryKey()?.Properties.FirstOrDefault()?.PropertyInfo;
            context.Set<T>().AddRange(entities);
            try
            {
                await context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                foreach (var entity in entities)
                    context.Entry(entity).State = EntityState.Detached;
            }
            if (bulkConfig?.SetOutputIdentity != true && key != null)
            {
                var unset = key.PropertyType.IsValueType ? Activator.CreateInstance(key.PropertyType) : null;
                foreach (var entity in entities)
                    key.SetValue(entity, unset);
            }
            progress?.Invoke(1m);
        }
    }
}
