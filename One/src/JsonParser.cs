/*
 * Turns JSON text into the app's DTO types with Newtonsoft.Json, using one static method per
 * target type plus a generic pair at the end. Each parse path resolves the IMitaroLogger through
 * the toolkit's dependency service and then deserializes. On any exception it logs and returns a
 * fallback instead of throwing, so callers get no exception and must check the fallback. Every
 * method that returns a Task does its work inside Task.Run on a thread-pool thread, and the
 * synchronous variants parse on the caller's thread. The fallback varies: most methods return
 * null, and a few return an empty collection, a new empty object or false.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using Xamarin.Forms;
using Mitaro3Toolkit;
using System.Collections.ObjectModel;
using System.Net.Http;
using Xamarin.Essentials;

namespace One
{
    public class JsonParser
	{
		/// <summary>
		/// Parses a JSON array of messages on the thread pool. Unlike most list parsers here, a
		/// payload that fails to parse yields an empty list rather than null.
		/// </summary>
		public static async Task<List<MessageDto>> ParseMessageDtosAsync(string json)
		{
			// The logger is resolved on the calling thread before Task.Run and is captured by the
			// lambda, so the background work uses that same instance.
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<List<MessageDto>>(json);
				}
				catch (Exception ex)
				{
					// The exception is logged and swallowed here, so the awaiting caller never
					// sees it and only receives the fallback below.
					_mitaroLogger.Error(ex.Message, ex);
					return new List<MessageDto>();
				}
			});
		}

		/// <summary>
		/// This is the async counterpart of ParseChatDtos, but it fails differently: it returns
		/// null, while the synchronous version returns an empty list, so switching between them
		/// changes what callers must check.
		/// </summary>
		public static async Task<List<ChatDto>> ParseChatDtosAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<List<ChatDto>>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		/// <summary>
		/// Synchronous: deserializes on the caller's thread, so a call from UI code blocks that
		/// thread while it parses.
		/// </summary>
		public static List<ChatDto> ParseChatDtos(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			try
			{
				return JsonConvert.DeserializeObject<List<ChatDto>>(json);
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
				// Returns an empty list on failure, the same as ParseUserDtos and
				// ParseMessageDtosAsync, rather than the null that the async chat parser returns.
				return new List<ChatDto>();
			}
		}

		/// <summary>
		/// Returns null on failure, while its synchronous sibling ParseUserDtos returns an empty
		/// list instead.
		/// </summary>
		public static async Task<List<UserDto>> ParseUserDtosAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<List<UserDto>>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static List<UserDto> ParseUserDtos(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			try
			{
				return JsonConvert.DeserializeObject<List<UserDto>>(json);
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
				return new List<UserDto>();
			}
		}

		/// <summary>
		/// Follows the same pairing as the user parsers: this async form yields null on failure,
		/// while ParseAntwortDto yields a newly constructed AntwortDto.
		/// </summary>
		public static async Task<AntwortDto> ParseAntwortDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<AntwortDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static AntwortDto ParseAntwortDto(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			try
			{
				return JsonConvert.DeserializeObject<AntwortDto>(json);
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
				// A default-constructed AntwortDto, so a caller cannot tell a failed parse from a
				// genuinely empty response by a null check.
				return new AntwortDto();
			}
		}

		/// <summary>
		/// Most parsers from here on share one shape: Task.Run, deserialize, then log and return
		/// null on any exception. A JSON literal null also deserializes to null, so a null result
		/// does not by itself mean the payload was malformed.
		/// </summary>
		public static async Task<MessageDto> ParseMessageDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<MessageDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<UserDto> ParseUserDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<UserDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<ChatDto> ParseChatDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<ChatDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		/// <summary>
		/// Although the name lacks the Async suffix, this method returns a Task and parses on the
		/// thread pool like its neighbours, so it has to be awaited.
		/// </summary>
		public static async Task<AntwortChatDto> ParseAntwortChatDto(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<AntwortChatDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<ActionAntwortDto> ParseActionAntwortDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<ActionAntwortDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<NotificationDto> ParseNotificationDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<NotificationDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<UserinfoDto> ParseUserinfoDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<UserinfoDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<List<UserinfoDto>> ParseUserinfoDtosAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<List<UserinfoDto>>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}


		public static async Task<List<ProjectGroupUserDto>> ParseProjectGroupUserDtosAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<List<ProjectGroupUserDto>>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		/// <summary>
		/// Deserializes into a loose dictionary: each top-level key becomes an entry, but nested
		/// objects and arrays stay as Newtonsoft JToken values and numbers come back as long or
		/// double, so readers must cast or convert each value.
		/// </summary>
		public static async Task<Dictionary<string, object>> ParseUserinfoDictAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<UserStatusDto> ParseUserStatusDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<UserStatusDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<TourenansichtDto> ParseTourenansichtDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<TourenansichtDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		/// <summary>
		/// Flattens a JSON object whose values are custom fields into one list. The text is first
		/// read as a dictionary, then each value is turned back into JSON text with ToString and
		/// deserialized again. Example: {"a":{...},"customFields":[{...},{...}]} yields three
		/// entries, one from a and two from the array, in the dictionary's enumeration order.
		/// </summary>
		public static async Task<List<CustomFieldDto>> ParseCustomFieldDtosAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					Dictionary<string, object> accounts = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

					List<CustomFieldDto> list = new List<CustomFieldDto>();

					// A JSON literal null produces no dictionary, and in that case the empty list
					// is returned rather than null.
					if (accounts != null)
					{
						foreach (var account in accounts)
						{
							//Es gibt Einträge, welche im customFields-Node einen List-Node haben.
							//Diese nehmen wir explizit raus und fügen die einzelnen CustomFields hinzu.
							if (account.Key == "customFields")
							{
								// The value under customFields is an array, so it is parsed as a
								// list and its items are appended one by one.
								foreach (var customFields in JsonConvert.DeserializeObject<List<CustomFieldDto>>(account.Value.ToString()))
								{
									list.Add(customFields);
								}
							}
							else
							{
								//Die restlichen Einträge stellen die einzelnen CustomFields dar.
								CustomFieldDto cfm = JsonConvert.DeserializeObject<CustomFieldDto>(account.Value.ToString());
								list.Add(cfm);
							}
						}
					}

					return list;
				}
				catch (Exception ex)
				{
					// A failure in any single entry abandons the whole result: items already
					// collected are discarded and null is returned.
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<AntwortPeriodChatsDto> ParseAntwortPeriodChatsDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<AntwortPeriodChatsDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<AntwortPeriodMessagesDto> ParseAntwortPeriodMessagesDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<AntwortPeriodMessagesDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		/// <summary>
		/// Like ParseAntwortChatDto, this method returns a Task despite lacking the Async suffix,
		/// and it still parses on the thread pool.
		/// </summary>
		public static async Task<AntwortClientsDto> ParseAntwortClientsDto(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<AntwortClientsDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<List<KlientDto>> ParseKlientDtosAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<List<KlientDto>>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		/// <summary>
		/// Reads a bare JSON boolean. Callers receive false both for a payload of false and for one
		/// that could not be parsed.
		/// </summary>
		public static async Task<bool> ParseBool(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<bool>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return false;
				}
			});
		}

		public static async Task<PushNotificationDataDto> ParsePushNotificationDataDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<PushNotificationDataDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<PushNotificationActionDto> ParsePushNotificationActionDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<PushNotificationActionDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<List<PushNotificationActionDataDto>> ParsePushNotificationActionDataDtosAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<List<PushNotificationActionDataDto>>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		/// <summary>
		/// Returns an ObservableCollection, which raises change notifications when items are added
		/// or removed later. On failure it returns an empty collection instead of null, and like
		/// the other unsuffixed Task methods it must be awaited.
		/// </summary>
		public static async Task<ObservableCollection<WidgetDto>> ParseWidgetDtos(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<ObservableCollection<WidgetDto>>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return new ObservableCollection<WidgetDto>();
				}
			});
		}

		public static async Task<HasUebergabebuchDto> ParseHasUebergabebuchDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
                    return JsonConvert.DeserializeObject<HasUebergabebuchDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<KlientDto> ParseKlientDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<KlientDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<UpdateChatDto> ParseUpdateChatDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<UpdateChatDto>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		public static async Task<NotificationDataDto> ParseNotificationDataDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
            {
                try
                {
                    return JsonConvert.DeserializeObject<NotificationDataDto>(json);
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                    return null;
                }
            });
		}

		/// <summary>
		/// Declared to return IList but produces a concrete List of One.Action. The
		/// namespace-qualified name makes explicit that this is the app's type and not
		/// System.Action.
		/// </summary>
		public static async Task<IList<One.Action>> ParseActionsDtoAsync(string json)
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			return await Task.Run(() =>
			{
				try
				{
					return JsonConvert.DeserializeObject<List<One.Action>>(json);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return null;
				}
			});
		}

		/// <summary>
		/// Generic entry point for types without a dedicated method: it runs DoSomething on the
		/// thread pool and returns its result, which is null on failure.
		/// </summary>
		public static async Task<T> ParseObjectAsync<T>(string json) where T : class 
		{
			return await Task.Run(() => 	{ return DoSomething<T>(json); });
		}

		/// <summary>
		/// The class constraint is what allows the catch block to return null, so value types
		/// cannot use this path; ParseBool handles the boolean case separately.
		/// </summary>
		static T DoSomething<T>(string json) where T : class
		{
			IMitaroLogger _mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

			try
			{
				return JsonConvert.DeserializeObject<T>(json);
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
				return null;
			}
		}
	}


}
