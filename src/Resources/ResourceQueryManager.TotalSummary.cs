/*
 * Computes grand totals for a resource query. Each summary descriptor becomes an aggregate column,
 * a copy of the query runs through Resources with grouping, sorting and paging stripped, and the
 * single result row is read back. The returned list holds one value per usable descriptor, in
 * descriptor order.
 */
using Abp.Domain.Services;
using System;
using System.Collections.Generic;
using Bpm.Resource;
using Bpm.DynamicQL.QueryBuilder;
using System.Linq;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Microsoft.EntityFrameworkCore;
using Abp.Dependency;
using Castle.Core.Logging;
using System.Collections.Concurrent;
using Abp.Application.Services.Dto;
using Abp.Extensions;
using Abp.Threading;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using Abp.Threading.BackgroundWorkers;
using Abp.Collections.Extensions;
using Abp.BackgroundJobs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Bpm.DynamicQL.Fields;
using Bpm.DynamicQL.Utils;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;
using System.Runtime.CompilerServices;
using Abp.UI;
using Npgsql;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Resources;

public partial class ResourceQueryManager : BpmDomainServiceBase, IResourceQueryManager
{
    private async Task<List<object>> GetResourceSummaryValuesAsync(ResourceQueryInput input)
    {
        // With no descriptors there are no aggregates to run, so the database is not queried at
        // all.
        if (input.TotalSummary == null || input.TotalSummary.Count == 0)
        {
            return new List<object>();
        }

        // Descriptors with a blank selector or summary type are dropped, so the result lines up
        // with this filtered list, not with input.TotalSummary. Selectors become ColumnBuilder
        // aggregates on the main alias ("sum o.amount"); "count" counts the rows.
        var mainAlias = CommonHelper.GetKeyAs(input.Key);
        // Types are trimmed and lower-cased, so type " Sum " on selector "amount" gives "sum
        // o.amount", while selector "x.total" keeps its own alias. A count descriptor still needs
        // a non-blank selector to pass the filter.
        var selectors = input.TotalSummary
            .Where(s => !string.IsNullOrWhiteSpace(s.Selector) && !string.IsNullOrWhiteSpace(s.SummaryType))
            .Select(s => s.SummaryType.Trim().ToLowerInvariant() == "count"
                ? "count"
                : s.SummaryType.Trim().ToLowerInvariant() + " " + (s.Selector.Contains('.') ? s.Selector : mainAlias + "." + s.Selector))
            .ToList();

        // Every descriptor was blank, so there is nothing to aggregate.
        if (selectors.Count == 0)
        {
            return new List<object>();
        }

        // The JSON round trip yields a separate object, so the changes below leave the caller's
        // input untouched. If deserialization returns null, only Key is carried over.
        var summaryInput = JsonConvert.DeserializeObject<ResourceQueryInput>(JsonConvert.SerializeObject(input)) ?? new ResourceQueryInput
        {
            Key = input.Key
        };

        // With no grouping the aggregates collapse to one row, so a take of one is enough. The
        // emptied summary, group and sort lists keep the nested query down to the plain
        // aggregates.
        summaryInput.Columns = selectors;
        summaryInput.Select = selectors;
        summaryInput.TotalSummary = new List<SummaryDescriptor>();
        summaryInput.GroupSummary = new List<SummaryDescriptor>();
        summaryInput.Group = new List<ResourceGroup>();
        summaryInput.Sort = new List<SortDto>();
        summaryInput.Skip = 0;
        summaryInput.Take = 1;

        var pagedResult = await Resources(summaryInput);
        if (pagedResult.Items.Count == 0)
        {
            // Padding with nulls keeps the list length equal to the selector count, so callers can
            // still match values to descriptors by position.
            return Enumerable.Repeat<object>(null, selectors.Count).ToList();
        }

        var valuesRow = pagedResult.Items[0];
        // Values are read by the aggregate key ColumnBuilder gives each selector ("sum_o_amount",
        // "count"), because PostgreSQL reorders the keys of the jsonb row.
        return selectors
            .Select(selector => valuesRow[selector.Replace(' ', '_').Replace('.', '_')])
            .Select(value => value == null || value.Type == JTokenType.Null ? null : value.ToObject<object>())
            .ToList();
    }

}
