/*
 * Read-only description of one trait filter: the trait id and data type, a comparison and value, a
 * chain logic operator, and nested filters with a nullable nested logic. Only DisplayName can be
 * set.
 */
using System;
using System.Collections.Generic;

namespace Secretariat.Core.Model
{
    public interface ITraitFilter
    {
        string TraitId { get; }

        DataType TraitDataType { get; }

        Comparison Comparison { get; }

        string Value { get; }

        LogicOperator ChainLogic { get; }

        LogicOperator? NestedLogic { get; }

        ICollection<TraitFilter> NestedFilters { get; }

        string DisplayName { get; set; }
    }
}
