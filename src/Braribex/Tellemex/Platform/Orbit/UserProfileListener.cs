/*
 * Base listener that answers three user profile message ids and lets a subclass rebind it to an
 * account. OnMessageReceive sends each supported id to its abstract handler and reports any other
 * id as unhandled. The two SetAccount overloads check their input before delegating to
 * OnSetAccount.
 */
using System;
using System.Collections.Generic;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Net;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Orbit {
	internal abstract class UserProfileListener : Server.IMessageListener {
		/// <summary>
		/// GetMessageIDs returns this array as is. Its entries must match the MessageId cases in
		/// OnMessageReceive for dispatch to reach a handler.
		/// </summary>
		public static readonly int[] MessageIds = {
			(int)MessageId.GetPublicId,
			(int)MessageId.GetName,
			(int)MessageId.GetAvatarUrl
		};

		public enum MessageId {
			GetPublicId = 634,
			GetName = 635,
			GetAvatarUrl = 636
		}

		public IEnumerable<int> GetMessageIDs() {
			return MessageIds;
		}

		/// <summary>
		/// Returns true once a handler has been called and false only for ids outside MessageId.
		/// Handler exceptions are not caught here.
		/// </summary>
		public bool OnMessageReceive(int messageId, Server.ITransfer transfer) {
			bool messageHandled = true;
			switch (messageId) {
				case (int)MessageId.GetPublicId:
					OnReceiveGetPublicIdMessage(transfer);
					break;
				case (int)MessageId.GetName:
					OnReceiveGetNameMessage(transfer);
					break;
				case (int)MessageId.GetAvatarUrl:
					OnReceiveGetAvatarUrlMessage(transfer);
					break;

				default:
					messageHandled = false;
					break;
			}

			return messageHandled;
		}

		/// <summary>
		/// A null account, or a blank id or token in the other overload, returns this without
		/// calling the hook. An exception thrown by the hook is logged, and this is returned as
		/// well.
		/// </summary>
		public UserProfileListener SetAccount(Account account) {
			if (account == null) {
				return this;
			}

			UserProfileListener result = this;
			try {
				result = OnSetAccount(account);
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserProfileListener)).Error(e.ToString());
			}

			return result;
		}

		public UserProfileListener SetAccount(string accountId, string accountToken) {
			if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken)) {
				return this;
			}

			UserProfileListener result = this;
			try {
				result = OnSetAccount(accountId, accountToken);
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserProfileListener)).Error(e.ToString());
			}

			return result;
		}

		protected abstract void OnReceiveGetAvatarUrlMessage(Server.ITransfer transfer);

		protected abstract void OnReceiveGetNameMessage(Server.ITransfer transfer);

		protected abstract void OnReceiveGetPublicIdMessage(Server.ITransfer transfer);

		protected abstract UserProfileListener OnSetAccount(Account account);

		protected abstract UserProfileListener OnSetAccount(string accountId, string accountToken);
	}
}
