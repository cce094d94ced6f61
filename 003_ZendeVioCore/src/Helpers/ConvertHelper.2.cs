/*
 * Gathers static conversion helpers: paging a query into a PageList, trimming decimal text,
 * listing enum members with their Description labels, copying properties between objects by
 * reflection, and flattening an object into a NameValueCollection. GetPageListAsync and the query
 * overload of GetPageList count the whole query, fetch one page with Skip and Take, then hand the
 * rows and the count to the list overload. That overload only stores them, and the page arithmetic
 * runs later, each time pager is read. The Reflection overload that creates its own target fills
 * it through the overload that takes a target, which uses IsNullable to decide whether a null may
 * be written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Core.Helpers
{
	public static class ConvertHelper
	{
		public class PageList<T>
		{
			public class Pager
			{
				/// <summary>
				/// 當前頁碼
				/// </summary>
				public int currentPage { get; set; }

				/// <summary>
				/// 總頁數
				/// </summary>
				public int totalPage { get; set; }

				/// <summary>
				/// 總筆數
				/// </summary>
				public int totalRecord { get; set; }

				/// <summary>
				/// 當前第幾筆開始
				/// </summary>
				public int startItemIndex { get; set; }

				/// <summary>
				/// 當前第幾筆結束
				/// </summary>
				public int endItemIndex { get; set; }

				/// <summary>
				/// 起始頁碼
				/// </summary>
				public int startPage { get; set; }

				/// <summary>
				/// 結束頁碼
				/// </summary>
				public int endPage { get; set; }
			}

			public int _totalRecord;  //記錄數量 
			public int _currentPage;  //當前頁碼 
			public int _pageSize;   //每頁顯示多少條
			public IEnumerable<T> list { get; set; }

			/// <summary>
			/// Recomputed on every read from the three fields. _pageSize is a divisor here, so it
			/// must be nonzero when records exist. With no records, only currentPage, totalRecord
			/// and endItemIndex (equal to totalRecord) can be nonzero. Example: 25 records, page
			/// size 10, page 3 gives totalPage 3, items 21 to 25 and pages 1 to 3.
			/// </summary>
			public Pager pager
			{
				get
				{
					//總頁數  
					int _totalPage = 0;
					//設置開始行
					int startItemIndex = 0;
					//設置結束行
					int endItemIndex = _totalRecord;

					//符合當前顯示頁數最小值
					int startPage = 0;
					//符合當前顯示頁數最大值
					int endPage = 0;

					if (_totalRecord > 0)
					{
						//記錄數大於0  

						if (_totalRecord % _pageSize == 0)
						{
							//判斷記錄數是否是_pageSize的整數倍  
							_totalPage = _totalRecord / _pageSize;
						}
						else
						{
							//總頁數設其為記錄數除以每頁顯示記錄數  
							_totalPage = _totalRecord / _pageSize + 1;
						}
						//如果當前頁碼大於最大頁碼，則設其為最大頁碼  
						if (_currentPage > _totalPage)
						{
							// The clamp writes back to the field, so a page past the end is
							// reported, and stays stored, as the last page.
							_currentPage = _totalPage;
						}
						//如果當前頁為第一頁，則開始行為1  
						if (_currentPage == 1)
						{
							startItemIndex = 1;
						}
						else
						{
							//如果不是第一頁，則開始頁為每頁顯示記錄數與當前頁碼的乘積  
							if (_totalPage > 0)
							{
								// Page 3 with page size 10 starts at item 10 * 2 + 1 = 21.
								startItemIndex = _pageSize * (_currentPage - 1) + 1;
							}
						}
						//如果當前頁碼小於總頁碼，則設置結束行數為當前頁碼與每頁顯示記錄數的乘  
						if (_currentPage < _totalPage)
						{
							// On the last page endItemIndex keeps its initial value _totalRecord,
							// so a short final page ends at the real last record.
							endItemIndex = _pageSize * _currentPage;
						}

						//最大可見頁數
						int maxPage = 10;
						if (_totalRecord > 0)
						{
							//記錄數大於0  
							if (_currentPage > maxPage)
							{
								// Pages are shown in windows of maxPage: page 23 gives ceil(23 /
								// 10) = 3, so startPage is (3 - 1) * 10 + 1 = 21, and endPage is
								// 30 unless totalPage is smaller.
								startPage = ((int)Math.Ceiling(float.Parse(_currentPage.ToString()) / float.Parse(maxPage.ToString())) - 1) * maxPage + 1;
							}
							else
							{
								startPage = 1;
							}
						}

						//結束頁碼開始值+ 未滿maxPage數則抓實際數量的值最高
						endPage = startPage + (maxPage - 1);
						if (endPage > _totalPage)
							endPage = _totalPage;
					}
					return new Pager() { currentPage = _currentPage, totalPage = _totalPage, totalRecord = _totalRecord, startItemIndex = startItemIndex, endItemIndex = endItemIndex, startPage = startPage, endPage = endPage };
				}
			}
		}
		/// <summary>
		/// Unless both page and limit are given, the whole query is returned as a plain List, so
		/// callers get either a List&lt;T&gt; or a PageList&lt;T&gt; as object. page is 1-based:
		/// page 2 with limit 20 skips 20 rows and takes 20. The count runs as its own query before
		/// the page query.
		/// </summary>
		public static async Task<object> GetPageListAsync<T>(IQueryable<T> query, int? page, int? limit) where T : class
		{
			if (!page.HasValue || !limit.HasValue)
				return query.ToList();

			int totalRecord = await query.CountAsync();
			var records = query.Skip(limit.Value * (page.Value - 1)).Take(limit.Value);
			return GetPageList((await records.ToListAsync()), totalRecord, page.Value, limit.Value);
		}
		/// <summary>
		/// Synchronous twin of GetPageListAsync, with the same return shapes and the same 1-based
		/// page arithmetic.
		/// </summary>
		public static object GetPageList<T>(IQueryable<T> query, int? page, int? limit) where T : class
		{
			if (!page.HasValue || !limit.HasValue)
				return query.ToList();

			int totalRecord = query.Count();
			var dataItems = query.Skip(limit.Value * (page.Value - 1)).Take(limit.Value);

			return GetPageList(dataItems.ToList(), totalRecord, page.Value, limit.Value);
		}
		/// <summary>
		/// Only stores the values; the pager figures are derived when pager is read, and pageNum
		/// may be lowered there by clamping.
		/// </summary>
		public static PageList<T> GetPageList<T>(IEnumerable<T> _list, int totalRecord, int pageNum, int pageSize)
		{
			PageList<T> pageList = new PageList<T>()
			{
				_totalRecord = totalRecord,
				_currentPage = pageNum,
				_pageSize = pageSize,
				list = _list,
			};

			return pageList;
		}

		/// <summary>
		/// Formatting follows propertyInfo's type, not source's own type, and Nullable&lt;T&gt; is
		/// unwrapped first. For decimals, trailing zeros after the last '.' are removed, and the
		/// dot too when nothing follows it: 12.500 becomes 12.5 and 3.00 becomes 3. Only '.' is
		/// recognized, so text without it comes back unchanged.
		/// </summary>
		public static string ToHtmlValue<T>(this T source, PropertyInfo propertyInfo)
		{
			var type = propertyInfo.PropertyType;
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				type = type.GetGenericArguments()[0];
			}
			switch (type.ToString())
			{
				case "System.String":
					return source.ToString();
				case "System.Decimal":
					string temp = source.ToString();
					int index = temp.LastIndexOf('.');
					if (index < 0)
						return temp;
					for (int i = temp.Length - 1; i >= index; i--)
					{
						if (temp[i] != '0')
						{
							if (temp[i] != '.')
								i++;
							temp = temp.Remove(i);
							break;
						}
					}
					return temp;
				default:
					return source.ToString();
			}
		}

		public class EnumList
		{
			public string Key { get; set; }
			public string Label { get; set; }
			public object Value { get; set; }
		}

		/// <summary>
		/// Pairs each name from Enum.GetNames with the value at the same index from Enum.GetValues,
		/// so it relies on both arrays sharing one order. Each label is the member's
		/// DescriptionAttribute text, or else the member name. If no field matches a value's text,
		/// the project CustomException with TypeError is thrown.
		/// </summary>
		public static List<EnumList> EnumToList(System.Type type)
		{
			var list = Enum.GetNames(type).ToList();
			var enums = Enum.GetValues(type);
			var vs = new List<EnumList>();
			for (var i = 0; i < list.Count; i++)
			{
				var enumType = enums.GetValue(i);
				var name = enumType.GetType().GetField(enumType.ToString());
				if (name == null) throw new Middlewares.CustomException<Enums.ApiStatus>(ApiStatus.ApiStatusEnum.TypeError);
				var description = (DescriptionAttribute[])name.GetCustomAttributes(typeof(DescriptionAttribute), false);
				var label = enumType.ToString();
				if (description.Length > 0)
				{
					label = description[0].Description;
				}
				vs.Add(new EnumList
				{
					Key = list[i],
					Value = enums.GetValue(i),
					Label = label
				});
			}

			return vs;
		}

		/// <summary>
		/// Copies same-named, same-typed properties onto target. Source properties whose type name
		/// contains "ZendeVio.Core.Enums.", whose name ends in "String", or whose name is in
		/// ltExcludeColumn are skipped.
		/// </summary>
		public static void Reflection<T, T1>(T target, T1 ammunition, List<string> ltExcludeColumn = null)
		{
			foreach (var item in ammunition.GetType().GetProperties())
			{
				bool isExclude = item.PropertyType.ToString().Contains("ZendeVio.Core.Enums.");
				bool isString = item.Name.EndsWith("String");
				if (isExclude || isString)
					continue;

				var val = item.GetValue(ammunition);


				var p = target.GetType().GetProperty(item.Name);
				if (p != null)
				{
					// A null value is copied only when the target property can hold null; non-null
					// values always go on to the type check.
					if (!(IsNullable(p) || val != null))
						continue;

					// Types must match exactly, so int and int? properties of the same name are
					// not copied, and target properties without a setter are left alone.
					if (item.PropertyType == p.PropertyType)
					{
						if (ltExcludeColumn == null || !ltExcludeColumn.Contains(item.Name))
							if (p.SetMethod != null) p.SetValue(target, val);
					}
				}
			}
		}

		/// <summary>
		/// A null source returns default. Otherwise T1 needs a public parameterless constructor for
		/// Activator.CreateInstance, and it is then filled by the overload above.
		/// </summary>
		public static T1 Reflection<T, T1>(T ammunition, List<string> ltExcludeColumn = null)
		{
			if (ammunition == null) return default(T1);
			var target = (T1)Activator.CreateInstance(typeof(T1));

			Reflection(target, ammunition, ltExcludeColumn);

			return target;
		}

		/// <summary>
		/// True for reference types and Nullable&lt;T&gt;, false for plain value types such as int.
		/// </summary>
		public static bool IsNullable(PropertyInfo property)
		{
			return (!property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null);
		}

		/// <summary>
		/// Walks the runtime type's public properties; a null property value is added as a null
		/// entry under its name rather than skipped.
		/// </summary>
		public static NameValueCollection ToNVC<T>(T target)
		{
			NameValueCollection NVC = new NameValueCollection();
			foreach (var item in target.GetType().GetProperties())
			{
				NVC.Add(item.Name, item.GetValue(target)?.ToString());
			}

			return NVC;
		}
	}
}
