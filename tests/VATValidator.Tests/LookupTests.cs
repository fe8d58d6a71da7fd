/*
 * Checks the validator's static lookups, which need no server: the language and member state
 * codes, the item labels and the item order. Each lookup is tried in both directions, against
 * every enum value, and with an out-of-range value cast from 99.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xunit;

namespace NorneDor.Tests
{
	public class LookupTests
	{
		[Fact]
		public void LanguageCodesMapBothWays()
		{
			// Turning each language into its code and back must give the same value.
			foreach ( VATValidator.Language eLanguage in Enum.GetValues<VATValidator.Language>() )
			{
				Assert.Equal( eLanguage, VATValidator.GetLanguage( VATValidator.GetLanguage( eLanguage ) ) ) ;
			}

			// Upper-case DE is expected to map as well, so the code lookup must not depend on
			// case.
			Assert.Equal( VATValidator.Language.Deutch, VATValidator.GetLanguage( "DE" ) ) ;
			Assert.Throws<VATValidator.InvalidParameter>( () => VATValidator.GetLanguage( "xx" ) ) ;
			Assert.Throws<VATValidator.InvalidParameter>( () => VATValidator.GetLanguage( (VATValidator.Language)99 ) ) ;
		}

		[Fact]
		public void MemberStateCodesMapBothWays()
		{
			foreach ( VATValidator.MemberState eState in Enum.GetValues<VATValidator.MemberState>() )
			{
				Assert.Equal( eState, VATValidator.GetMemberState( VATValidator.GetMemberState( eState ) ) ) ;
			}

			// Greece goes by EL, the prefix used in EU VAT numbers, so its ISO code GR is
			// rejected.
			Assert.Equal( VATValidator.MemberState.Greece, VATValidator.GetMemberState( "el" ) ) ;
			Assert.Throws<VATValidator.InvalidParameter>( () => VATValidator.GetMemberState( "GR" ) ) ;
			Assert.Throws<VATValidator.InvalidParameter>( () => VATValidator.GetMemberState( (VATValidator.MemberState)99 ) ) ;
		}

		[Fact]
		public void CodeListsHoldEachValueOnce()
		{
			List<VATValidator.Language> lstLanguages = VATValidator.GetLanguages().Select( VATValidator.GetLanguage ).ToList() ;
			List<VATValidator.MemberState> lstStates = VATValidator.GetMemberStates().Select( VATValidator.GetMemberState ).ToList() ;

			// Sorting both sides compares them as multisets, so a missing code, or two codes for
			// one value, changes the list and fails.
			Assert.Equal( Enum.GetValues<VATValidator.Language>().OrderBy( e => e ), lstLanguages.OrderBy( e => e ) ) ;
			Assert.Equal( Enum.GetValues<VATValidator.MemberState>().OrderBy( e => e ), lstStates.OrderBy( e => e ) ) ;
		}

		[Fact]
		public void EveryItemHasALabelInEveryLanguage()
		{
			foreach ( VATValidator.DataItem eItem in Enum.GetValues<VATValidator.DataItem>() )
			{
				foreach ( VATValidator.Language eLanguage in Enum.GetValues<VATValidator.Language>() )
				{
					Assert.False( String.IsNullOrEmpty( VATValidator.GetItemName( eItem, eLanguage ) ) ) ;
				}
			}

			// A spot check on top of the loop, which only proves that the labels are non-empty.
			Assert.Equal( "Adresse", VATValidator.GetItemName( VATValidator.DataItem.Address, VATValidator.Language.Deutch ) ) ;
			Assert.Throws<VATValidator.InvalidParameter>( () => VATValidator.GetItemName( (VATValidator.DataItem)99, VATValidator.Language.English ) ) ;
			Assert.Throws<VATValidator.InvalidParameter>( () => VATValidator.GetItemName( VATValidator.DataItem.Name, (VATValidator.Language)99 ) ) ;
		}

		[Fact]
		public void AllItemsComeInDeclarationOrder()
		{
			List<VATValidator.DataItem> lstItems = VATValidator.GetAllItems() ;

			// Enum.GetValues yields values in ascending numeric order, and CheckTests relies on
			// this order through Take( 6 ).
			Assert.Equal( Enum.GetValues<VATValidator.DataItem>(), lstItems ) ;
			Assert.Equal( VATValidator.DataItem.Status, lstItems[ 0 ] ) ;
		}
	}
}
