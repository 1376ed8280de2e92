/*
 * Applies the server's checks to lookup values, then hands reads and writes to LookupValueCommands
 * and returns entities from LookupValueCache. Every public method takes the calling account from
 * the thread session. Reads require the account to hold some right other than None on each value's
 * field. Writes require the account to pass FieldLogic.ValidateAccountCanUpdate for the field. The
 * two multi-value writes raise a Before event that can cancel the call and an After event carrying
 * the re-read entities. CountLookupValues and the by-parent and by-string searches log
 * LogicExceptions before rethrowing; the other wrapped methods rethrow them unlogged, and
 * SetSortOrder and SetLookupValues have no catch.
 */
using System;
using System.Collections.Generic;

using SelraNia.Common.Config;
using SelraNia.Common.Types;
using SelraNia.Common.Logging;
using SelraNia.Common.Utilities;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Common.Entities;
using SelraNia.Common.DataSets;

using SelraNia.Server.Data;
using Types = SelraNia.Common.Types;

namespace SelraNia.Server.Logic
{
	public class LookupValueLogic : SelraNia.Common.API.ILookupValueLogic
	{
		#region BeforeAddLookupValueMulti

		public delegate void BeforeAddLookupValueMultiHandler( object sender, BeforeAddLookupValueMultiEventArgs args );
		/// <summary>
		/// Raised before any validation in AddLookupValueMulti, so handlers see the raw field,
		/// parent and values, even a null or empty array. Setting Cancel aborts the call with
		/// CancelledByLogic and the handler's Message.
		/// </summary>
		public event BeforeAddLookupValueMultiHandler OnBeforeAddLookupValueMulti;

		#endregion

		#region AfterAddLookupValueMulti

		public delegate void AfterAddLookupValueMultiHandler( object sender, AfterAddLookupValueMultiEventArgs args );
		/// <summary>
		/// Raised only after the new values are stored and re-read, with the same list that is
		/// returned to the caller.
		/// </summary>
		public event AfterAddLookupValueMultiHandler OnAfterAddLookupValueMulti;

		#endregion

		#region BeforeSetEnabledStateMulti

		public delegate void BeforeSetEnabledStateMultiHandler( object sender, BeforeSetEnabledStateMultiEventArgs args );
		/// <summary>
		/// Raised before the empty-array check, so handlers may receive null lookupIDs. Cancel
		/// aborts the call before anything is validated or written.
		/// </summary>
		public event BeforeSetEnabledStateMultiHandler OnBeforeSetEnabledStateMulti;

		#endregion

		#region AfterSetEnabledStateMulti

		public delegate void AfterSetEnabledStateMultiHandler( object sender, AfterSetEnabledStateMultiEventArgs args );
		/// <summary>
		/// Raised after the write, with the entities fetched from the cache after the change.
		/// </summary>
		public event AfterSetEnabledStateMultiHandler OnAfterSetEnabledStateMulti;

		#endregion


		#region ILookupValueLogic Members

		public int CountLookupValues( long fieldID, long parentLookupID )
		{
			// The session supplies the AccountID used for the rights check. The using scope wraps
			// logging for this call in the session's text.
			CommonSessionInfo threadSession = CommonSessionInfo.GetThreadSession();

			using( Log.GetLog().AddWrapperText( threadSession.ToString() ) )
			{
				try
				{
					Field field = FieldLogic.GetValidField( fieldID );

					// A parent of 0 means no parent. Any other ID must resolve, or
					// getValidLookupValue throws LookupIdNotFound. The parent is only checked for
					// existence, not for belonging to the field's parent field.
					if( parentLookupID != 0 )
					{
						getValidLookupValue( parentLookupID );
					}

					// Any right other than None is enough to count.
					if( field.GetRight( threadSession.AccountID ) == Types.FieldAccessRightsEnum.None )
					{
						throw new LogicException( String.Format( Errors.ErrorFieldNoAccountRight, fieldID ), ServerErrorCodes.PermissionDenied );
					}

					return LookupValueCommands.CountLookupValues( fieldID, parentLookupID );
				}
				catch( Exception ex )
				{
					// This catch also logs LogicExceptions, such as the permission error above,
					// before rethrowing.
					Log.GetLog().Error( "CountLookupValues failed\n\tfieldID: " + fieldID + "\n\tparentLookupID: " + parentLookupID, ex );
					throw;
				}
			}
		}

		public List<LookupValue> GetLookupValues( EntityIDDataSet idDS )
		{
			CommonSessionInfo threadSession = CommonSessionInfo.GetThreadSession();

			using( Log.GetLog().AddWrapperText( threadSession.ToString() ) )
			{
				try
				{
					List<LookupValue> values = LookupValueCache.GetLookupValues( idDS );
					// A single value whose field gives the account no right fails the whole
					// request, so nothing partial is returned. An empty list is returned as is.
					for( int i = 0; i < values.Count; i++ )
					{
						Field field = FieldCache.GetField( values[i].FieldID, true );
						if( field.GetRight( threadSession.AccountID ) == Types.FieldAccessRightsEnum.None )
						{
							throw new LogicException( String.Format( Errors.ErrorFieldNoAccountRight, values[i].FieldID ), ServerErrorCodes.PermissionDenied );
						}
					}
					return values;
				}
				catch( LogicException ) { throw; }
				catch( Exception ex )
				{
					Log.GetLog().Error( "GetLookupValues failed\n\tidDS: " + idDS, ex );
					throw;
				}
			}
		}

		public List<LookupValue> SetEnabledStateMulti( long[] lookupIDs, bool on )
		{
			CommonSessionInfo threadSession = CommonSessionInfo.GetThreadSession();

			using( Log.GetLog().AddWrapperText( threadSession.ToString() ) )
			{
				try
				{
					// Handlers run before the argument checks, so they can veto even an invalid
					// request.
					if( OnBeforeSetEnabledStateMulti != null )
					{
						BeforeSetEnabledStateMultiEventArgs args =
							new BeforeSetEnabledStateMultiEventArgs( lookupIDs, on );

						OnBeforeSetEnabledStateMulti( this, args );

						if( args.Cancel )
						{
							throw new LogicException( String.Format( Errors.ErrorCancelByLogic, args.Message ),
								ServerErrorCodes.CancelledByLogic );
						}
					}

					if( lookupIDs == null || lookupIDs.Length == 0 )
					{
						throw new LogicException( Errors.ErrorLookupNoValues, ServerErrorCodes.LookupNoValues );
					}

					// The principal is loaded once and reused for the update check on every
					// value's field.
					Principal account = PrincipalCache.GetPrincipal( threadSession.AccountID, true );

					// Every ID is validated before any write: it must exist, the account must be
					// allowed to update its field, and its current state must differ from on. E.g.
					// on = true with IDs [5, 6], where 6 is already enabled, throws at 6. The
					// command is never called, so 5 stays disabled.
					for( int i = 0; i < lookupIDs.Length; i++ )
					{
						LookupValue lookupValue = getValidLookupValue( lookupIDs[i] );
						FieldLogic.ValidateAccountCanUpdate( account, FieldCache.GetField( lookupValue.FieldID, true ) );

						if( on && lookupValue.Enabled )
						{
							throw new LogicException( String.Format( Errors.ErrorLookupIdEnabled, lookupIDs[i] ), ServerErrorCodes.LookupIdEnabled );
						}

						if( !on && !lookupValue.Enabled )
						{
							throw new LogicException( String.Format( Errors.ErrorLookupIdDisabled, lookupIDs[i] ), ServerErrorCodes.LookupIdEnabled );
						}
					}

					// Entities are fetched only after the write, and the same list goes to the
					// After handlers and the caller.
					LookupValueCommands.SetEnabledStateMulti( lookupIDs, on );
					List<LookupValue> lookupValues =
						LookupValueCache.GetLookupValues( lookupIDs, true );

					if( OnAfterSetEnabledStateMulti != null )
					{
						AfterSetEnabledStateMultiEventArgs args =
							new AfterSetEnabledStateMultiEventArgs( lookupValues );
						OnAfterSetEnabledStateMulti( this, args );
					}

					return lookupValues;
				}
				catch( LogicException ) { throw; }
				catch( Exception ex )
				{
					Log.GetLog().Error( "SetEnabledStateMulti failed\n\tlookupIDs: " + UtilitiesFormat.ArrayToString( lookupIDs ) + "\n\ton: " + on, ex );
					throw;
				}
			}
		}

		public List<LookupValue> GetLookupValuesByParent( long fieldID, long parentLookupID )
		{
			CommonSessionInfo threadSession = CommonSessionInfo.GetThreadSession();

			using( Log.GetLog().AddWrapperText( threadSession.ToString() ) )
			{
				try
				{
					Field field = FieldLogic.GetValidField( fieldID );
					// Values of the configured GroupFieldID field are exempt from the rights check
					// below, so any account can list them.
					long groupFieldId = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong( "GroupFieldID" );

					// Only positive parent IDs are checked for existence here; the other methods
					// test for != 0.
					if( parentLookupID > 0 )
					{
						getValidLookupValue( parentLookupID );
					}

					if( field.GetRight( threadSession.AccountID ) == Types.FieldAccessRightsEnum.None && fieldID != groupFieldId )
					{
						throw new LogicException( String.Format( Errors.ErrorFieldNoAccountRight, fieldID ), ServerErrorCodes.PermissionDenied );
					}

					// Unlike the string search, this command also receives the account ID.
					EntityIDDataSet idDS = LookupValueCommands.GetLookupValuesByParent( fieldID, threadSession.AccountID, parentLookupID );
					return LookupValueCache.GetLookupValues( idDS );
				}
				catch( Exception ex )
				{
					Log.GetLog().Error( "GetLookupValuesByParent failed\n\tfieldID: " + fieldID + "\n\tparentLookupID: " + parentLookupID, ex );
					throw;
				}
			}
		}

		public List<LookupValue> GetLookupValuesByString( long fieldID, long parentLookupID, string like, LookupValueSearchEnum searchType )
		{
			CommonSessionInfo threadSession = CommonSessionInfo.GetThreadSession();

			using( Log.GetLog().AddWrapperText( threadSession.ToString() ) )
			{
				try
				{
					Field field = FieldLogic.GetValidField( fieldID );

					if( parentLookupID != 0 )
					{
						getValidLookupValue( parentLookupID );
					}

					if( field.GetRight( threadSession.AccountID ) == Types.FieldAccessRightsEnum.None )
					{
						throw new LogicException( String.Format( Errors.ErrorFieldNoAccountRight, fieldID ), ServerErrorCodes.PermissionDenied );
					}

					// like and searchType go to the command unchanged; no trimming or length check
					// is applied to them here.
					EntityIDDataSet idDS = LookupValueCommands.GetLookupValuesByString( fieldID, parentLookupID, like, searchType );
					return LookupValueCache.GetLookupValues( idDS );
				}
				catch( Exception ex )
				{
					Log.GetLog().Error( "GetLookupValuesByString failed\n\tfieldID: " + fieldID + "\n\tparentLookupID: " + parentLookupID + "\n\tlike: " + like + "\n\tsearchType: " + searchType, ex );
					throw;
				}
			}
		}

		public List<LookupValue> AddLookupValueMulti( long fieldID, long parentLookupID, string[] values )
		{
			CommonSessionInfo threadSession = CommonSessionInfo.GetThreadSession();

			using( Log.GetLog().AddWrapperText( threadSession.ToString() ) )
			{
				try
				{
					if( OnBeforeAddLookupValueMulti != null )
					{
						BeforeAddLookupValueMultiEventArgs args =
							new BeforeAddLookupValueMultiEventArgs( fieldID, parentLookupID, values );
						OnBeforeAddLookupValueMulti( this, args );

						if( args.Cancel )
						{
							throw new LogicException( String.Format( Errors.ErrorCancelByLogic, args.Message ),
								ServerErrorCodes.CancelledByLogic );
						}
					}

					// The empty check follows the Before event, so an empty request still reaches
					// the handlers.
					if( values == null || values.Length == 0 )
					{
						throw new LogicException( Errors.ErrorLookupNoValues, ServerErrorCodes.LookupNoValues );
					}

					Field field = FieldLogic.GetValidField( fieldID );

					// Only Lookup and MultiLookup fields accept values.
					if( field.DataType != FieldDataTypeEnum.Lookup && field.DataType != FieldDataTypeEnum.MultiLookup )
					{
						throw new LogicException( String.Format( Errors.ErrorFieldNotLookup, fieldID ), ServerErrorCodes.FieldNotLookup );
					}

					// The parent must match the field's hierarchy. With a parent given, that value
					// must belong to field.LookupParentID; without one, the field must have no
					// parent. E.g. a field with LookupParentID 3 accepts parent value 12 only if
					// value 12 has FieldID 3, and it rejects parentLookupID 0.
					if( parentLookupID != 0 )
					{
						LookupValue parentLookupValue = getValidLookupValue( parentLookupID );

						if( parentLookupValue.FieldID != field.LookupParentID )
						{
							throw new LogicException( String.Format( Errors.ErrorLookupFieldParentValueNotInParentField, parentLookupID, fieldID ), ServerErrorCodes.LookupFieldParentValueNotInParentField );
						}
					}
					else
					{
						if( field.LookupParentID != 0 )
						{
							throw new LogicException( String.Format( Errors.ErrorLookupFieldParentLookupId, fieldID ), ServerErrorCodes.LookupFieldParentLookupId );
						}
					}

					// The update right is checked after the structural checks, so a wrong field
					// type or parent is reported before a permission error.
					Principal account = PrincipalCache.GetPrincipal( threadSession.AccountID, true );
					FieldLogic.ValidateAccountCanUpdate( account, field );

					for( int i = 0; i < values.Length; i++ )
					{
						// TrimEnd with an empty char array removes trailing white space. The
						// caller's array is modified in place, and a null element throws
						// NullReferenceException, which the general catch logs.
						values[i] = values[i].TrimEnd( new char[] { } );
						// Length is checked after trimming, so trailing spaces do not count toward
						// the 255 limit.
						Validation.CheckExceedMaxLength( values[i], 255, "LookupValueName" );
					}

					EntityIDDataSet idDS =
						LookupValueCommands.AddLookupValueMulti( fieldID,  parentLookupID, values );
					List<LookupValue> entities = LookupValueCache.GetLookupValues( idDS );

					if( OnAfterAddLookupValueMulti != null )
					{
						AfterAddLookupValueMultiEventArgs args =
							new AfterAddLookupValueMultiEventArgs( entities );

						OnAfterAddLookupValueMulti( this, args );
					}

					return entities;

				}
				catch( LogicException ) { throw; }
				catch( Exception ex )
				{
					Log.GetLog().Error( "AddLookupValueMulti failed\n\tfieldID: " + fieldID + "\n\tparentLookupID: " + parentLookupID + "\n\tvalues: " + values, ex );
					throw;
				}
			}
		}



		public LookupValue GetLookupValue( long lookupID )
		{
			CommonSessionInfo threadSession = CommonSessionInfo.GetThreadSession();

			using( Log.GetLog().AddWrapperText( threadSession.ToString() ) )
			{
				try
				{
					// Existence is checked first, so an unknown ID reports LookupIdNotFound before
					// any rights check.
					LookupValue lookupValue = getValidLookupValue( lookupID );
					Field field = FieldCache.GetField( lookupValue.FieldID, true );

					if( field.GetRight( threadSession.AccountID ) == Types.FieldAccessRightsEnum.None )
					{
						throw new LogicException( String.Format( Errors.ErrorFieldNoAccountRight, lookupValue.FieldID ), ServerErrorCodes.PermissionDenied );
					}

					return lookupValue;

				}
				catch( LogicException ) { throw; }
				catch( Exception ex )
				{
					Log.GetLog().Error( "GetLookupValues failed\n\tlookupID: " + lookupID, ex );
					throw;
				}
			}
		}

		public List<LookupValue> GetLookupValuesByIDs( long[] lookupIDs )
		{
			CommonSessionInfo threadSession = CommonSessionInfo.GetThreadSession();

			using( Log.GetLog().AddWrapperText( threadSession.ToString() ) )
			{
				try
				{
					List<LookupValue> lookupValues = LookupValueCache.GetLookupValues( lookupIDs );

					// A null result from the cache is returned as null without any rights check.
					if( lookupValues == null )
					{
						return null;
					}

					// The whole call fails if any value's field grants the account no right.
					for( int i = 0; i < lookupIDs.Length; i++ )
					{
						Field field = FieldCache.GetField( lookupValues[i].FieldID, true );

						if( field.GetRight( threadSession.AccountID ) == Types.FieldAccessRightsEnum.None )
						{
							throw new LogicException( String.Format( Errors.ErrorFieldNoAccountRight, lookupValues[i].FieldID ), ServerErrorCodes.PermissionDenied );
						}
					}

					return lookupValues;

				}
				catch( LogicException ) { throw; }
				catch( Exception ex )
				{
					Log.GetLog().Error( "GetLookupValues failed\n\tlookupIDs: " + UtilitiesFormat.ArrayToString( lookupIDs ), ex );
					throw;
				}
			}
		}

		/// <summary>
		/// Checks the update right on the field, then stores the sort indexes and returns the
		/// re-read values. There is no logging scope or catch, so exceptions propagate unlogged.
		/// </summary>
		public List<LookupValue> SetSortOrder( long fieldID, long[] lookupIDs, int[] sortIndexes )
		{
			CommonSessionInfo threadSession = CommonSessionInfo.GetThreadSession();
			Field field = FieldLogic.GetValidField( fieldID );
			Principal account = PrincipalCache.GetPrincipal( threadSession.AccountID, true );
			FieldLogic.ValidateAccountCanUpdate( account, field );

			// lookupIDs and sortIndexes are passed to the command as parallel arrays.
			LookupValueCommands.SetSort( fieldID, lookupIDs, sortIndexes );
			return LookupValueCache.GetLookupValues( lookupIDs, true );
		}

		public List<LookupValue> SetLookupValues( long fieldID, long[] lookupIDs, string[] values )
		{
			CommonSessionInfo threadSession = CommonSessionInfo.GetThreadSession();
			Field field = FieldLogic.GetValidField( fieldID );
			Principal account = PrincipalCache.GetPrincipal( threadSession.AccountID, true );
			FieldLogic.ValidateAccountCanUpdate( account, field );

			// A null values array skips the 255-character check and is passed to SetValues as is.
			// Unlike AddLookupValueMulti, this method does not trim the names.
			for( int i = 0; values != null && i < values.Length; i++ )
			{
				Validation.CheckExceedMaxLength( values[i], 255, "LookupValueName" );
			}

			LookupValueCommands.SetValues( fieldID, lookupIDs, values );
			return LookupValueCache.GetLookupValues( lookupIDs, true );
		}

		#endregion

		#region Internals

		/// <summary>
		/// Existence check shared by the methods above, callable within the assembly or from
		/// subclasses. A null cache result becomes a LogicException with LookupIdNotFound, so
		/// callers can use the returned value without a null check.
		/// </summary>
		protected internal static LookupValue getValidLookupValue( long lookupID )
		{
			LookupValue lookupValue = LookupValueCache.GetLookupValue( lookupID, true );
			if( lookupValue == null )
			{
				throw new LogicException( String.Format( Errors.ErrorFieldNotLookup, lookupID ), ServerErrorCodes.LookupIdNotFound );
			}
			return lookupValue;
		}

		#endregion
	}
}
