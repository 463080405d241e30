/*
 * Declares an error type that carries a code and a user-facing message, and the data classes for
 * one dish's preparation-plan response: a result holds charts, and each chart holds item rows.
 * Every class has a Clone that builds a fully separate copy, so changing a copy's lists, items or
 * JSON fragments leaves the source object untouched. Clone works top-down: RecipeResult.Clone
 * clones each chart, and RecipeChart.Clone clones each item.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace KitchenDisplaySystem
{
    /// <summary>
    /// Keeps a machine-readable Code and a UserMessage next to the technical details. The details
    /// become the exception's Message.
    /// </summary>
    internal sealed class IikoServerApiException : Exception
    {
        /// <summary>
        /// The details go to the base Exception message. Code and userMessage are stored as given,
        /// with no null checks.
        /// </summary>
        public IikoServerApiException(string code, string userMessage, string details) : base(details)
        {
            Code = code;
            UserMessage = userMessage;
        }

        public string Code { get; }
        public string UserMessage { get; }
    }

    /// <summary>Ответ сервера по одному блюду из плана приготовления.</summary>
    internal sealed class RecipeResult
    {
        /// <summary>
        /// Property names are lowercase as written, so Newtonsoft.Json serializes them under
        /// exactly these names by default.
        /// </summary>
        public string productId { get; set; }
        public string departmentId { get; set; }
        public string date { get; set; }
        public bool prepared { get; set; }
        public bool fromCache { get; set; }
        public int? knownRevision { get; set; }
        /// <summary>
        /// Starts as an empty list, so a newly created instance can be cloned without a null list.
        /// </summary>
        public List<RecipeChart> charts { get; set; } = new List<RecipeChart>();

        /// <summary>
        /// Strings and nullable values are copied as they are, since they cannot be changed in
        /// place. The charts list is rebuilt with each chart cloned, so adding to or editing the
        /// copy's charts does not reach the original.
        /// </summary>
        public RecipeResult Clone()
        {
            return new RecipeResult
            {
                productId = productId,
                departmentId = departmentId,
                date = date,
                prepared = prepared,
                fromCache = fromCache,
                knownRevision = knownRevision,
                charts = charts.ConvertAll(x => x.Clone()),
            };
        }
    }

    /// <summary>Один <c>PreparationPlanDtoChart</c>.</summary>
    internal sealed class RecipeChart
    {
        /// <summary>
        /// The trailing comment lists the two chart kinds this field is expected to hold.
        /// </summary>
        public string type { get; set; }       // ProductRecipeChart | ProductReplacementChart
        public string id { get; set; }
        public string assembledProductId { get; set; }   // ID блюда, куда входит полуфабрикат
        public string dateFrom { get; set; }
        public string dateTo { get; set; }
        /// <summary>
        /// Stays null when the response leaves the amount out. Clone copies it by value.
        /// </summary>
        public decimal? assembledAmount { get; set; }
        // ProductWriteoffStrategy: Stream | SinglePortion | StreamPerPortion
        public string productWriteoffStrategy { get; set; }
        // ProductSizeAssemblyStrategy: SingleProductInSingleAssembledProduct | ProportionalProductRecountingAll
        public string productSizeAssemblyStrategy { get; set; }
        public string technologyDescription { get; set; }  // PreparationPlanDtoTechnologyDescription
        public string description { get; set; }
        public string appearance { get; set; }
        public string organoleptic { get; set; }
        public string outputComment { get; set; }
        /// <summary>
        /// Starts empty, like RecipeResult.charts, so that ConvertAll in Clone has a list to work
        /// on.
        /// </summary>
        public List<RecipeItem> items { get; set; } = new List<RecipeItem>();

        /// <summary>
        /// Copies every scalar field and rebuilds the items list through RecipeItem.Clone, one
        /// clone per item.
        /// </summary>
        public RecipeChart Clone()
        {
            return new RecipeChart
            {
                type = type,
                id = id,
                assembledProductId = assembledProductId,
                dateFrom = dateFrom,
                dateTo = dateTo,
                assembledAmount = assembledAmount,
                productWriteoffStrategy = productWriteoffStrategy,
                productSizeAssemblyStrategy = productSizeAssemblyStrategy,
                technologyDescription = technologyDescription,
                description = description,
                appearance = appearance,
                organoleptic = organoleptic,
                outputComment = outputComment,
                items = items.ConvertAll(x => x.Clone()),
            };
        }
    }

    /// <summary>Одна строка <c>PreparationPlanDtoChartItem</c>.</summary>
    internal sealed class RecipeItem
    {
        public string id { get; set; }
        public string productId { get; set; }
        public string productName { get; set; }
        public string measuringUnitName { get; set; }
        public decimal? sortWeight { get; set; }
        /// <summary>
        /// Keeps raw JSON fragments without mapping them to typed classes.
        /// </summary>
        public JToken productSizeSpecification { get; set; }
        public JToken storeSpecification { get; set; }
        public decimal? amount { get; set; }
        public decimal? amountIn { get; set; }
        public decimal? amountMiddle { get; set; }
        public decimal? amountOut { get; set; }
        public decimal? amountIn1 { get; set; }
        public decimal? amountOut1 { get; set; }
        public decimal? amountIn2 { get; set; }
        public decimal? amountOut2 { get; set; }
        public decimal? amountIn3 { get; set; }
        public decimal? amountOut3 { get; set; }
        public decimal? packageCount { get; set; }        // количество упаковок
        public string packageTypeId { get; set; }         // тип упаковки

        /// <summary>
        /// The two JToken fields are copied with DeepClone, so the copy does not share a JSON tree
        /// with the source; a null fragment stays null.
        /// </summary>
        public RecipeItem Clone()
        {
            return new RecipeItem
            {
                id = id,
                productId = productId,
                productName = productName,
                measuringUnitName = measuringUnitName,
                sortWeight = sortWeight,
                productSizeSpecification = productSizeSpecification?.DeepClone(),
                storeSpecification = storeSpecification?.DeepClone(),
                amount = amount,
                amountIn = amountIn,
                amountMiddle = amountMiddle,
                amountOut = amountOut,
                amountIn1 = amountIn1,
                amountOut1 = amountOut1,
                amountIn2 = amountIn2,
                amountOut2 = amountOut2,
                amountIn3 = amountIn3,
                amountOut3 = amountOut3,
                packageCount = packageCount,
                packageTypeId = packageTypeId
            };
        }
    }
}
