/*
 * Gives EF Core design-time tooling a BoxFlowDbContext built from its own options, ignoring any
 * command-line arguments.
 */
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace BoxFlow.Data;

public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<BoxFlowDbContext>
{
    public BoxFlowDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<BoxFlowDbContext>();
        // The path is relative, so design.db resolves against the tool's working directory.
        optionsBuilder.UseSqlite("Data Source=design.db");
        return new BoxFlowDbContext(optionsBuilder.Options);
    }
}
