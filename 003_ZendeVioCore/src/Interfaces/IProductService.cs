/*
 * Declares the product read operations: loading main products singly or by id list, reading their
 * prices, relations and attributes, and listing products with stock. Many members take an optional
 * store id that defaults to -1 and an optional status, so one contract covers both store-scoped
 * and unscoped lookups. Every member is asynchronous.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Models.Customize;
using static ZendeVio.Core.Models.Product;
using static ZendeVio.Core.Models.ProductAttributes;
using static ZendeVio.Core.Models.ProductRelation;
using System.Collections.Generic;
using System.Threading.Tasks;
using static ZendeVio.Core.Enums.ProductAttributes;
using static ZendeVio.Core.Enums.ProductRelation;

namespace ZendeVio.Core.Interfaces
{
    public interface IProductService
    {
        Task<ProductMain> CheckAndGetProductMain(long id);
        /// <summary>
        /// Same id-list lookup shape as GetList below, but with no store id parameter; only the
        /// optional status remains.
        /// </summary>
        Task<List<ProductMain>> GetListWithoutCustomize(List<long> productMainIds, Enums.Product.Status? status = null);
        Task<List<ProductMain>> GetList(List<long> productMainIds, long storeId = -1, Enums.Product.Status? status = null);
        Task<List<ProductPrice>> GetCustomizeProductPrices(List<long> productMainIds, long storeId = -1);
        /// <summary>
        /// onlyOnShelf defaults to true, so callers must pass false explicitly to drop that
        /// restriction.
        /// </summary>
        Task<ProductMain> GetOne(long productMainId, long storeId = -1, bool onlyOnShelf = true);
        Task<List<Entities.ProductRelation>> GetProductRelations(long mainProductId);
        /// <summary>
        /// The list overload requires a relation type, while the single-id overload above takes
        /// none.
        /// </summary>
        Task<List<Entities.ProductRelation>> GetProductRelations(List<long> productMainIds, Enums.ProductRelation.RelationType enRelationType);
        Task<List<Models.ProductRelation.ListItem>> GetProductRelationList(long mainProductId, long storeId = -1);
        Task<List<Models.ProductRelation.ListItem>> GetProductRelationList(List<long> productMainIds, long storeId = -1);
        Task<List<Entities.ProductAttributes>> GetProductAttributes(Enums.ProductAttributes.Type? enType = null);
        /// <summary>
        /// Like GetltSeatWidthAttrs, this accepts an optional list of stock entities, which
        /// defaults to null, next to its other inputs.
        /// </summary>
        Task<List<Models.ProductAttributes.ListItem>> GetltAttributes(Enums.ProductAttributes.Type? enType, List<Entities.Stock> ltStockAll = null);
        Task<bool> IsWheelchair(long categoryId);
        Task<List<Models.ProductAttributes.ListItem>> GetltSeatWidthAttrs(long productMainId, List<Entities.Stock> ltStockAll = null);
        /// <summary>
        /// Returns an untyped object, so callers must know the result shape rather than rely on the
        /// signature.
        /// </summary>
        Task<object> GetProductListWithStock(Models.Product.Query postBody);
    }
}
