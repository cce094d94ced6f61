using ZendeVio.Core.Middlewares;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ZendeVio.Core.Helpers
{
    /// <summary>
    /// Helpers for paging queries, formatting values, listing enum members and copying properties
    /// between objects by name.
    /// </summary>
    public static class ConvertHelper
    {
        /// <summary>
        /// Paged list for search
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="query"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        public static async Task<object> GetPageListAsync<T>(IQueryable<T> query, int? page, int? limit) where T : class
        {
            // Paging happens only when both page and limit are given. page is 1-based, so page 3
            // with limit 20 skips 40 rows and takes 20. Without both values, the whole query comes
            // back as a plain List instead of a PageList.
            if (page != null && limit != null)
            {
                // Count runs on the unpaged query, so totalRecord is the number of all matching
                // rows.
                var totalRecord = await query.CountAsync();
                var resDataList = await query.Skip(((int)limit) * ((int)page - 1)).Take((int)limit).ToListAsync();
                var pageList = GetPageList(resDataList, totalRecord, (int)page, (int)limit);
                return pageList;
            }
            else
            {
                return query.ToList();
            }
        }
        /// <summary>
        /// Synchronous counterpart of GetPageListAsync, with the same paging rule and the same List
        /// fallback.
        /// </summary>
        public static object GetPageList<T>(IQueryable<T> query, int? page, int? limit) where T : class
        {
            if (page != null && limit != null)
            {
                var totalRecord = query.Count();
                var resDataList = query.Skip(((int)limit) * ((int)page - 1)).Take((int)limit).ToList();
                var pageList = GetPageList(resDataList, totalRecord, (int)page, (int)limit);
                return pageList;
            }
            else
            {
                return query.ToList();
            }
        }
        /// <summary>
        /// Paged list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="_list"></param>
        /// <param name="totalRecord"></param>
        /// <param name="pageNum"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public static PageList<T> GetPageList<T>(this IEnumerable<T> _list, int totalRecord, int pageNum, int pageSize)
        {
            // The Pager is not stored here. It is computed from these fields each time pager is
            // read.
            PageList<T> pl = new PageList<T>
            {
                _totalRecord = totalRecord,
                _currentPage = pageNum, 
                _pageSize = pageSize,
                list = _list
            };
            return pl;
        }
        /// <summary>
        /// Specific object field value
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="propertyInfo"></param>
        /// <returns></returns>
        public static string ToHtmlValue<T>(this T source, PropertyInfo propertyInfo)
        {
            // Nullable types are unwrapped so that decimal? is formatted like decimal.
            var propertyType = propertyInfo.PropertyType;
            if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                propertyType = propertyType.GetGenericArguments()[0];
            }
            switch (propertyType.ToString())
            {
                case "System.String":
                    return source.ToString();
                case "System.Decimal":
                    // Trailing zeros after the last '.' are dropped, and the '.' too if nothing is
                    // left after it. "12.500" gives "12.5" and "12.000" gives "12". Text without
                    // '.' is returned unchanged.
                    var txtDecimal = source.ToString();
                    var decimaLocation = txtDecimal.LastIndexOf('.');
                    if (decimaLocation < 0)
                        return txtDecimal;
                    // Scans back to the first character that is not '0'. A digit is kept (++i),
                    // while the '.' itself is removed.
                    for (int i = txtDecimal.Length - 1; i >= decimaLocation; i--)
                    {
                        if (txtDecimal[i] != '0')
                        {
                            if (txtDecimal[i] != '.')
                                ++i;

                            txtDecimal = txtDecimal.Remove(i);
                            break;
                        }
                    }
                    return txtDecimal;
                default:
                    return source.ToString();
            }
        }
        /// <summary>
        /// Lists each member of an enum type with its name, boxed value and DescriptionAttribute
        /// text. When there is no attribute, the member name is used as the text.
        /// </summary>
        public static List<EnumList> EnumToList(Type type)
        {
            List<string> ltName = type.GetEnumNames().ToList();
            // GetEnumNames and GetEnumValues are both ordered by value, so index i pairs each name
            // with its own value.
            Array ltVal = type.GetEnumValues();
            List<EnumList> ltEnum = new List<EnumList>();
            for (int i = 0; i < ltName.Count; i++)
            {
                object value = ltVal.GetValue(i);
                FieldInfo fd = value.GetType().GetField(value.ToString());
                // CustomException throws from its constructor, so this line always ends the method
                // with an exception.
                if (fd == null) { throw new CustomException<Enums.ApiStatus>(Enums.ApiStatus.ApiStatusEnum.TypeError); }

                DescriptionAttribute[] attributes = (DescriptionAttribute[])fd.GetCustomAttributes(typeof(DescriptionAttribute), false);
                string description = value.ToString();
                if (attributes.Length > 0) { description = attributes[0].Description; }

                ltEnum.Add(new EnumList() { Key = ltName[i], Value = ltVal.GetValue(i), Label = description });
            }
            return ltEnum;
        }
        public class EnumList
        {
            public string Key { get; set; }
            public string Label { get; set; }
            public object Value { get; set; }
        }

        /// <summary>
        /// Paging processing
        /// </summary>
        public class PageList<T>
        {
            /// <summary>
            /// These are the raw inputs for pager. Reading pager can lower _currentPage.
            /// </summary>
            public int _totalRecord;
            public int _currentPage;
            public int _pageSize;

            public IEnumerable<T> list { get; set; }

            public class Pager
            {
                /// <summary>
                /// Current page number
                /// </summary>
                public int currentPage { get; set; }
                /// <summary>
                /// Total pages
                /// </summary>
                public int totalPage { get; set; }
                /// <summary>
                /// Total bars
                /// </summary>
                public int totalRecord { get; set; }
                /// <summary>
                /// Appears on this page from the first bar index
                /// </summary>
                public int startItemIndex { get; set; }
                /// <summary>
                /// This page appears from the end of the index
                /// </summary>
                public int endItemIndex { get; set; }
                /// <summary>
                /// Starting page number
                /// </summary>
                public int startPage { get; set; }
                /// <summary>
                /// End page number
                /// </summary>
                public int endPage { get; set; }
            }
            /// <summary>
            /// Paging logic
            /// </summary>
            public Pager pager
            {
                // Example with 45 records and page size 10: totalPage is 5. Page 2 shows items 11
                // to 20, and page 5 shows 41 to 45.
                get
                {
                    int totalPage = 0;//Total pages
                    int startItemIndex = 0;//Appears on this page from the first bar index
                    int endItemIndex = _totalRecord;//This page appears from the end of the index
                    int startPage = 0;//Starting page number
                    int endPage = 0;//End page number
                    // With no records, every number in the Pager is 0. With records, _pageSize
                    // must be above 0.
                    if (_totalRecord > 0)
                    {
                        if (_totalRecord % _pageSize == 0)
                            totalPage = _totalRecord / _pageSize;
                        else
                            totalPage = (_totalRecord / _pageSize) + 1;
                        // A page past the end is clamped to the last page. This also changes
                        // _currentPage itself.
                        if (_currentPage > totalPage)
                            _currentPage = totalPage;
                        if (_currentPage == 1)
                            startItemIndex = 1;
                        else if (totalPage > 0)
                        {
                            startItemIndex = (_pageSize * (_currentPage - 1)) + 1;
                        }
                        // On the last page, endItemIndex stays at _totalRecord, so a short last
                        // page ends at the last record.
                        if (_currentPage < totalPage)
                            endItemIndex = _pageSize * _currentPage;
                        int pageCount = 10;
                        if (_totalRecord > 0)
                        {
                            if (_currentPage > pageCount)
                            {
                                // This is the first link of the block of ten that holds the
                                // current page. Page 13 gives ceil(1.3) * 10 - 9 = 11, page 20
                                // also gives 11, and page 21 gives 21.
                                startPage = Convert.ToInt32(Math.Ceiling((float.Parse(_currentPage.ToString()) / float.Parse(pageCount.ToString())))) * pageCount - (pageCount - 1);
                            }
                            else
                                startPage = 1;
                        }
                        // The block shows up to ten page links, cut at totalPage. With 15 pages
                        // and current page 13, links 11 to 15 are shown.
                        endPage = startPage + (pageCount - 1);
                        if (endPage > totalPage)
                            endPage = totalPage;
                    }
                    return new Pager()
                    {
                        /// <summary>
                        /// Current page number
                        /// </summary>
                        currentPage = _currentPage,
                        /// <summary>
                        /// Total pages
                        /// </summary>
                        totalPage = totalPage,
                        /// <summary>
                        /// Total bars
                        /// </summary>
                        totalRecord = _totalRecord,
                        /// <summary>
                        /// Appears on this page from the first bar index
                        /// </summary>
                        startItemIndex = startItemIndex,
                        /// <summary>
                        /// This page appears from the end of the index
                        /// </summary>
                        endItemIndex = endItemIndex,
                        /// <summary>
                        /// Starting page number
                        /// </summary>
                        startPage = startPage,
                        /// <summary>
                        /// End page number
                        /// </summary>
                        endPage = endPage
                    };
                }
            }
        }

        /// <summary>
        /// Copies each property of ammunition onto the same-named property of target, but only when
        /// the two property types are identical. Returns target, so callers may assign the result.
        /// </summary>
        public static T Reflection<T, T1>(this T target, T1 ammunition, List<string> ltExcludeColumn = null)
        {
            foreach (PropertyInfo cust in ammunition.GetType().GetProperties())
            {
                //Skip enum-typed properties and properties whose name ends with "String"
                if (!cust.PropertyType.ToString().Contains("ZendeVio.Core.Enums.") && !cust.Name.EndsWith("String"))
                {
                    // int and int? count as different types, so values are never copied between
                    // them.
                    var custValue = cust.GetValue(ammunition);
                    // The lookup uses the exact, case-sensitive name. Properties missing on the
                    // target are skipped.
                    PropertyInfo local = target.GetType().GetProperty(cust.Name);
                    if (local == null)
                        continue;
                    //Copy only when a null value fits the target property and the data types are the same
                    if (!(IsNullable(local) == false && custValue == null || cust.PropertyType != local.PropertyType))
                    {
                        // Excluded names are skipped even when the types match.
                        if (ltExcludeColumn != null && ltExcludeColumn.Contains(cust.Name)) { continue; }

                        if (local.SetMethod != null)
                            local.SetValue(target, custValue);
                    }
                }
            }
            return target;
        }
        /// <summary>
        /// Builds a T1 through its public parameterless constructor and copies into it. A null
        /// source gives default(T1).
        /// </summary>
        public static T1 Reflection<T, T1>(this T ammunition, List<string> ltExcludeColumn = null)
        {
            if (ammunition == null) return default(T1);

            T1 obj = (T1)Activator.CreateInstance(typeof(T1));
            Reflection(obj, ammunition, ltExcludeColumn);

            return obj;
        }
        /// <summary>
        /// Returns true for reference types and Nullable&lt;T&gt;, and false for plain value types
        /// such as int.
        /// </summary>
        public static bool IsNullable(PropertyInfo property)
        { 
            return !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null; 
        }
        /// <summary>
        /// Adds one entry per public property, and null values are added as null.
        /// </summary>
        public static NameValueCollection ToNVC<T>(T target)
        {
            NameValueCollection nvc = new NameValueCollection();
            foreach (PropertyInfo cust in target.GetType().GetProperties())
            {
                nvc.Add(cust.Name, cust.GetValue(target)?.ToString());
            }
            return nvc;
        }
    }
}
