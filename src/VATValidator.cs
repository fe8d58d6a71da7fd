/*
 * Checks a VAT number against a remote web form by posting the fields that form expects and
 * scraping the HTML reply, and also converts between the enums and their two-letter codes and
 * gives translated labels for the result fields. IsValidVAT builds a URL-encoded POST body from
 * the target state code, the number and the requester pair held by the instance. It reads the
 * whole reply, cuts out the table marked vatResponseFormTable, splits it into rows and cells, and
 * strips the tags. A one-cell row with a validStyle or invalidStyle class gives the status text
 * and the boolean result, and each row with two or more cells fills the next DataItem key in turn.
 * Request-stage failures come out as ServerException and scraping failures as ParsingException,
 * while bad codes or enum values raise InvalidParameter.
 */
using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Collections.Generic;

using System.Web;

namespace NorneDor
{
	/// <summary>
	/// Apart from the optional requester pair, every member is static and shares no state, so the
	/// lookups can be called without an instance.
	/// </summary>
	public class VATValidator
	{
		/// <summary>
		/// GetMemberState maps these to two-letter codes; Greece maps to EL and UnitedKingdom to
		/// GB.
		/// </summary>
		public enum MemberState { Austria, Belgium, Bulgaria, Croatia, Cyprus, CzechRepublic, Germany, Denmark, Estonia, Greece, Spain, Finland, France, UnitedKingdom, Hungary, Ireland, Italy, Lithuania, Luxembourg, Latvia, Malta, TheNetherlands, Poland, Portugal, Romania, Sweden, Slovenia, Slovakia };
		/// <summary>
		/// The declaration order matches the order of the codes returned by GetLanguages, so index
		/// i in that array is the code for enum value i.
		/// </summary>
		public enum Language { Bulgarian, Czech, Dansk, Deutch, Greek, English, Español, Estonian, Suomea, Français, Hrvatski, Hungarian, Italiano, Lithuanian, Latvian, Maltese, Nederlands, Polish, Português, Romanian, Slovak, Slovenian, Svenska };
		/// <summary>
		/// The numeric order of these values matters: IsValidVAT keys each two-cell result row by
		/// casting the current dictionary count to DataItem, so Status must stay 0 and the other
		/// items must keep the order in which the reply lists its rows.
		/// </summary>
		public enum DataItem { Status, MemberState, VATNumber, TimeRequest, Name, Address, ConsultationReference };

		/// <summary>
		/// These texts become exception messages; the ones with {0} or {1} are format patterns that
		/// need arguments filled in with string.Format.
		/// </summary>
		private static readonly string ErrorMessage0 = "Invalid input data." ;
		private static readonly string ErrorMessage1 = "Invalid or unrecognized VAT server response data. Please contact support." ;
		private static readonly string ErrorMessage2 = "Invalid Member State Language Code or VAT check DLL is outdated. Error 0x80000001." ;
		private static readonly string ErrorMessage3 = "Invalid Member State Language Code or VAT check DLL is outdated. Error 0x80000007." ;
		private static readonly string ErrorMessage4 = "Invalid Member State Code or VAT check DLL is outdated. Error 0x80000006." ;
		private static readonly string ErrorMessage5 = "Invalid Member State Code or VAT check DLL is outdated. Error 0x80000008.";
		private static readonly string ErrorMessage6 = "VAT check DLL is outdated. Error 0x80000002." ;
		private static readonly string ErrorMessage7 = "There is no license present. Please supply a license using \"VATValidatorLicenseCode\" application settings variable in the application web.config.";
		private static readonly string ErrorMessage8 = "VAT check DLL is outdated. Error 0x80000003." ;
		private static readonly string ErrorMessage9 = "VAT check DLL is outdated. Error 0x80000004." ;
		private static readonly string ErrorMessageA = "VAT check DLL is outdated. Error 0x80000005." ;
		private static readonly string ErrorMessageB = "Authentication exception. Error: {0}";
		private static readonly string ErrorMessageC = "Authentication failed.";
		private static readonly string ErrorMessageD = "The VAT validator dll experienced an exception while verifying your license. Please notify support@vendor.example if this error persists. Exception: {0}";
		private static readonly string ErrorMessageE = "Unknown response code \"{0}\". Please contact support at support@vendor.example or use the latest VATValidator dll to prevent interruptions of the service.";
		private static readonly string ErrorMessageF = "Could not update the local storage. Please resolve the problem, or contact support at support@vendor.example or to prevent interruptions of the service. Error: {0}";
		private static readonly string ErrorMessageG = "Unknown response code \"{0}\" and message \"{1}\". Please contact support at support@vendor.example or use the latest VATValidator dll to prevent interruptions of the service.";
		private static readonly string ErrorMessageH = "Unknown response error, and missing or expired license verification. Webmaster message is set, with content: \"{0}\"";
		private static readonly string ErrorMessageJ = "Invalid Member State Language Code or VAT check DLL is outdated. Error 0x80000009.";

		/// <summary>
		/// Three exception types let callers tell bad arguments (InvalidParameter), failures while
		/// sending or receiving (ServerException) and failures while reading the reply
		/// (ParsingException) apart; each carries only a message.
		/// </summary>
		public class InvalidParameter : Exception { public InvalidParameter( string Message ) : base( Message ) {} } ;
		public class ServerException : Exception { public ServerException( string Message ) : base( Message ) {} } ;
		public class ParsingException : Exception { public ParsingException( string Message ) : base( Message ) {} } ;

		/// <summary>
		/// The requester code and number stay null unless the two-argument constructor sets them,
		/// and IsValidVAT sends them as the requester fields of every request.
		/// </summary>
		private string RequesterStateCode = null;
		private string RequesterVATNumber = null;


		public  VATValidator() { }
		/// <summary>
		/// The enum is turned into its code here, so an out-of-range MemberState throws
		/// InvalidParameter at construction rather than later during a check.
		/// </summary>
		public  VATValidator( MemberState stateRequester, string vatRequester ) { RequesterStateCode = GetMemberState( stateRequester ); RequesterVATNumber = vatRequester; }
		 
		/// <summary>
		/// Gives the lowercase two-letter code that IsValidVAT puts in the locale query parameter.
		/// </summary>
		public static string GetLanguage( Language language )
		{
			switch ( language )
			{
				case Language.Bulgarian    : return "bg";
				case Language.Czech        : return "cs";
				case Language.Dansk        : return "da";
				case Language.Deutch       : return "de";
				case Language.Greek        : return "el";
				case Language.English      : return "en";
				case Language.Español      : return "es";
				case Language.Estonian     : return "et";
				case Language.Suomea       : return "fi";
				case Language.Français     : return "fr";
				case Language.Hrvatski     : return "hr";
				case Language.Hungarian    : return "hu";
				case Language.Italiano     : return "it";
				case Language.Lithuanian   : return "lt";
				case Language.Latvian      : return "lv";
				case Language.Maltese      : return "mt";
				case Language.Nederlands   : return "nl";
				case Language.Polish       : return "pl";
				case Language.Português    : return "pt";
				case Language.Romanian     : return "ro";
				case Language.Slovak       : return "sk";
				case Language.Slovenian    : return "sl";
				case Language.Svenska      : return "sv";

				// This is reached only by a value cast from an integer outside the declared
				// members.
				default : throw new InvalidParameter( ErrorMessage2 );
			}
		}
		
		/// <summary>
		/// Reverse of the enum overload; the match ignores case, so "DE" and "de" both return
		/// Deutch.
		/// </summary>
		public static Language GetLanguage( string languageCode )
		{
			// A null code throws NullReferenceException here before any match is tried, and not
			// InvalidParameter.
			switch ( languageCode.ToLower() )
			{
				case "bg" : return Language.Bulgarian;
				case "cs" : return Language.Czech;
				case "da" : return Language.Dansk;
				case "de" : return Language.Deutch;
				case "el" : return Language.Greek;
				case "en" : return Language.English;
				case "es" : return Language.Español;
				case "et" : return Language.Estonian;
				case "fi" : return Language.Suomea;
				case "fr" : return Language.Français;
				case "hr" : return Language.Hrvatski;
				case "hu" : return Language.Hungarian;
				case "it" : return Language.Italiano;
				case "lt" : return Language.Lithuanian;
				case "lv" : return Language.Latvian;
				case "mt" : return Language.Maltese;
				case "nl" : return Language.Nederlands;
				case "pl" : return Language.Polish;
				case "pt" : return Language.Português;
				case "ro" : return Language.Romanian;
				case "sk" : return Language.Slovak;
				case "sl" : return Language.Slovenian;
				case "sv" : return Language.Svenska;

				default : throw new InvalidParameter( ErrorMessage3 );
			}
		}

		/// <summary>
		/// Returns a new array on each call, so callers may change it freely; its order follows the
		/// Language enum.
		/// </summary>
		public static string[] GetLanguages()
		{
			return new string[]{ "bg", "cs", "da", "de", "el", "en", "es", "et", "fi", "fr", "hr", "hu", "it", "lt", "lv", "mt", "nl", "pl", "pt", "ro", "sk", "sl", "sv" };
		}

		/// <summary>
		/// Gives the uppercase code sent as memberStateCode and requesterMemberStateCode in the
		/// POST body.
		/// </summary>
		public static string GetMemberState( MemberState state )
		{
			switch ( state )
			{
				case MemberState.Austria  	   : return "AT";
				case MemberState.Belgium  	   : return "BE";
				case MemberState.Bulgaria 	   : return "BG";
				case MemberState.Croatia       : return "HR";
				case MemberState.Cyprus        : return "CY";
				case MemberState.CzechRepublic : return "CZ";
				case MemberState.Germany       : return "DE";
				case MemberState.Denmark       : return "DK";
				case MemberState.Estonia       : return "EE";
				case MemberState.Greece  	   : return "EL";
				case MemberState.Spain		   : return "ES";
				case MemberState.Finland 	   : return "FI";
				case MemberState.France  	   : return "FR";
				case MemberState.UnitedKingdom : return "GB";
				case MemberState.Hungary 	   : return "HU";
				case MemberState.Ireland 	   : return "IE";
				case MemberState.Italy   	   : return "IT";
				case MemberState.Lithuania     : return "LT";
				case MemberState.Luxembourg    : return "LU";
				case MemberState.Latvia   	   : return "LV";
				case MemberState.Malta   	   : return "MT";
				case MemberState.TheNetherlands: return "NL";
				case MemberState.Poland   	   : return "PL";
				case MemberState.Portugal 	   : return "PT";
				case MemberState.Romania  	   : return "RO";
				case MemberState.Sweden   	   : return "SE";
				case MemberState.Slovenia 	   : return "SI";
				case MemberState.Slovakia 	   : return "SK";

				// As with the language lookup, this is reached only by an integer cast to
				// MemberState outside the declared members.
				default : throw new InvalidParameter( ErrorMessage4 );
			}
		}
		
		/// <summary>
		/// Reverse of the enum overload; input is uppercased first, so "el" returns Greece; a null
		/// code throws NullReferenceException.
		/// </summary>
		public static MemberState GetMemberState( string stateCode )
		{
			switch ( stateCode.ToUpper() )
			{
				case "AT" : return MemberState.Austria;
				case "BE" : return MemberState.Belgium;
				case "BG" : return MemberState.Bulgaria;
				case "CY" : return MemberState.Cyprus;
				case "CZ" : return MemberState.CzechRepublic;
				case "DE" : return MemberState.Germany;
				case "DK" : return MemberState.Denmark;
				case "EE" : return MemberState.Estonia;
				case "EL" : return MemberState.Greece;
				case "ES" : return MemberState.Spain;
				case "FI" : return MemberState.Finland;
				case "FR" : return MemberState.France;
				case "GB" : return MemberState.UnitedKingdom;
				case "HR" : return MemberState.Croatia;
				case "HU" : return MemberState.Hungary;
				case "IE" : return MemberState.Ireland; 
				case "IT" : return MemberState.Italy;
				case "LT" : return MemberState.Lithuania; 
				case "LU" : return MemberState.Luxembourg; 
				case "LV" : return MemberState.Latvia;
				case "MT" : return MemberState.Malta; 
				case "NL" : return MemberState.TheNetherlands; 
				case "PL" : return MemberState.Poland; 
				case "PT" : return MemberState.Portugal; 
				case "RO" : return MemberState.Romania; 
				case "SE" : return MemberState.Sweden; 
				case "SI" : return MemberState.Slovenia; 
				case "SK" : return MemberState.Slovakia;

				default : throw new InvalidParameter( ErrorMessage5 );
			}
		}

		public static string[] GetMemberStates()
		{
			// The order here is alphabetical by code and differs from the MemberState enum order.
			return new string[]{ "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "EL", "ES", "FI", "FR", "GB", "HR", "HU", "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK" };
		}

		/// <summary>
		/// Gives the label for one result field in the chosen language, for example
		/// GetItemName(DataItem.VATNumber, Language.Deutch) returns "MwSt-Nummer". An unknown
		/// language inside a known item throws with ErrorMessageJ, and an unknown item throws with
		/// ErrorMessage6.
		/// </summary>
		public static string GetItemName( DataItem eItem, Language eLanguage )
		{
			switch ( eItem )
			{
				case DataItem.Status :
					switch ( eLanguage )
					{
						case Language.Bulgarian   : return "Статус";
						case Language.Czech       : return "Postavení";
						case Language.Dansk       : return "Status";
						case Language.Deutch      : return "Status";
						case Language.Greek       : return "Kατάσταση";
						case Language.English     : return "Status";
						case Language.Español     : return "Estado";
						case Language.Estonian    : return "Staatus";
						case Language.Suomea      : return "Tila";
						case Language.Français    : return "Statut";
						case Language.Hrvatski    : return "Status";
						case Language.Hungarian   : return "Állapot";
						case Language.Italiano    : return "Stato";
						case Language.Lithuanian  : return "padėtis";
						case Language.Latvian     : return "Status";
						case Language.Maltese     : return "Status";
						case Language.Nederlands  : return "Staat";
						case Language.Polish      : return "Status";
						case Language.Português   : return "Estado";
						case Language.Romanian    : return "Stare";
						case Language.Slovak      : return "Postavenie";
						case Language.Slovenian   : return "Status";
						case Language.Svenska     : return "Status";
						
						default : throw new InvalidParameter( ErrorMessageJ );
					}
				case DataItem.MemberState :
					switch ( eLanguage )
					{
						case Language.Bulgarian   : return "Държава-членка";
						case Language.Czech       : return "Členský stát";
						case Language.Dansk       : return "Medlemsstat";
						case Language.Deutch      : return "Mitgliedstaat";
						case Language.Greek       : return "Κράτος μέλος";
						case Language.English     : return "Member State";
						case Language.Español     : return "Estado miembro";
						case Language.Estonian    : return "Liikmesriigi"; 
						case Language.Suomea      : return "Jäsenvaltio";
						case Language.Français    : return "État Membre";
						case Language.Hrvatski    : return "Država članica";
						case Language.Hungarian   : return "Tagállam";
						case Language.Italiano    : return "Stato membro";
						case Language.Lithuanian  : return "Valstybė narė";
						case Language.Latvian     : return "Dalībvalsts";
						case Language.Maltese     : return "Stat Membru";
						case Language.Nederlands  : return "Lidstaat";
						case Language.Polish      : return "Państwo Członkowskie";
						case Language.Português   : return "Estado-Membro";
						case Language.Romanian    : return "Statul membru";
						case Language.Slovak      : return "Členský štát";
						case Language.Slovenian   : return "Država članica";
						case Language.Svenska     : return "Medlemsstat";

						default : throw new InvalidParameter( ErrorMessageJ );
					}
				case DataItem.VATNumber :
					switch ( eLanguage )
					{
						case Language.Bulgarian   : return "Номер по ДДС";
						case Language.Czech       : return "DIČ";
						case Language.Dansk       : return "Momsregistreringsnummer";
						case Language.Deutch      : return "MwSt-Nummer";
						case Language.Greek       : return "Αριθμός ΦΠΑ";
						case Language.English     : return "VAT Number";
						case Language.Español     : return "Número de IVA";
						case Language.Estonian    : return "KA Number"; 
						case Language.Suomea      : return "VAT-numero";
						case Language.Français    : return "Numéro de TVA";
						case Language.Hrvatski    : return "PDV id. broj";
						case Language.Hungarian   : return "Közösségi adószám";
						case Language.Italiano    : return "Partita IVA";
						case Language.Lithuanian  : return "PVM mokėtojo kodas";
						case Language.Latvian     : return "PVN reģistrācijas numurs";
						case Language.Maltese     : return "Numru tal-VAT";
						case Language.Nederlands  : return "BTW-nummer";
						case Language.Polish      : return "Numer VAT";
						case Language.Português   : return "Número de IVA";
						case Language.Romanian    : return "Numărul de înregistrare pentru TVA";
						case Language.Slovak      : return "IČ DPH";
						case Language.Slovenian   : return "Davčna številka";
						case Language.Svenska     : return "Momsregistreringsnummer";

						default : throw new InvalidParameter( ErrorMessageJ );
					}
				case DataItem.TimeRequest :
					switch ( eLanguage )
					{
						case Language.Bulgarian   : return "Дата на получаване на запитването";
						case Language.Czech       : return "Datum přijetí žádosti";
						case Language.Dansk       : return "Tidspunkt for anmodningens modtagelse";
						case Language.Deutch      : return "Zeitpunkt des Eingangs der Anfrage";
						case Language.Greek       : return "Ημερομηνία παραλαβής της αίτησης";
						case Language.English     : return "Check Request Timestamp";
						case Language.Español     : return "Fecha de recepción de la solicitud";
						case Language.Estonian    : return "Kontrollige Soovin ajatempel"; 
						case Language.Suomea      : return "Pyynnön vastaanottoaika";
						case Language.Français    : return "Date de réception de la demande";
						case Language.Hrvatski    : return "Datum primitka zahtjeva";
						case Language.Hungarian   : return "A lekérdezés dátuma";
						case Language.Italiano    : return "Orario di ricezione della richiesta";
						case Language.Lithuanian  : return "Prašymą patikrinti timestamp";
						case Language.Latvian     : return "Pārbaudiet Pieprasīt Laika zīmoga";
						case Language.Maltese     : return "Iċċekkja Timestamp Talba";
						case Language.Nederlands  : return "Tijdstip waarop de aanvraag werd ontvangen";
						case Language.Polish      : return "Data zapytania";
						case Language.Português   : return "Data de recepção do pedido";
						case Language.Romanian    : return "Data la care a fost primită solicitarea";
						case Language.Slovak      : return "Dátum prijatia žiadosti";
						case Language.Slovenian   : return "Preverite Zahtevaj Časovni žig";
						case Language.Svenska     : return "Tidpunkt då förfrågan inkom";

						default : throw new InvalidParameter( ErrorMessageJ );
					}
				case DataItem.Name	:
					switch ( eLanguage )
					{
						case Language.Bulgarian   : return "Име";
						case Language.Czech       : return "Jméno";
						case Language.Dansk       : return "Navn";
						case Language.Deutch      : return "Name";
						case Language.Greek       : return "Όνομα";
						case Language.English     : return "Name";
						case Language.Español     : return "Nombre";
						case Language.Estonian    : return "Nimi"; 
						case Language.Suomea      : return "Nimi";
						case Language.Français    : return "Nom";
						case Language.Hrvatski    : return "Naziv";
						case Language.Hungarian   : return "Név";
						case Language.Italiano    : return "Nome";
						case Language.Lithuanian  : return "Pavadinimas";
						case Language.Latvian     : return "Nosaukums";
						case Language.Maltese     : return "Isem";
						case Language.Nederlands  : return "Naam";
						case Language.Polish      : return "Nazwa";
						case Language.Português   : return "Nome";
						case Language.Romanian    : return "Nume";
						case Language.Slovak      : return "Názov";
						case Language.Slovenian   : return "Ime";
						case Language.Svenska     : return "Namn";

						default : throw new InvalidParameter( ErrorMessageJ );
					}
				case DataItem.Address :
					switch ( eLanguage )
					{
						case Language.Bulgarian   : return "Адрес";
						case Language.Czech       : return "Adresa";
						case Language.Dansk       : return "Adresse";
						case Language.Deutch      : return "Adresse";
						case Language.Greek       : return "Διεύθυνση";
						case Language.English     : return "Address";
						case Language.Español     : return "Domicilio";
						case Language.Estonian    : return "Aadress"; 
						case Language.Suomea      : return "Osoite";
						case Language.Français    : return "Adresse";
						case Language.Hrvatski    : return "Adresa";
						case Language.Hungarian   : return "Cím";
						case Language.Italiano    : return "Indirizzo";
						case Language.Lithuanian  : return "Adresas";
						case Language.Latvian     : return "Adrese";
						case Language.Maltese     : return "Indirizz";
						case Language.Nederlands  : return "Adres";
						case Language.Polish      : return "Adres";
						case Language.Português   : return "Endereço";
						case Language.Romanian    : return "Adres";
						case Language.Slovak      : return "Adresa";
						case Language.Slovenian   : return "Naslov";
						case Language.Svenska     : return "Adress";

						default : throw new InvalidParameter( ErrorMessageJ );
					}
				case DataItem.ConsultationReference :
					switch ( eLanguage )
					{
						case Language.Bulgarian   : return "Идентификатор на запитването";
						case Language.Czech       : return "unikátní číslo konzultace";
						case Language.Dansk       : return "Forespørgselsnummer";
						case Language.Deutch      : return "Abfrage-Nummer";
						case Language.Greek       : return "Αριθμό επαλήθευσης";
						case Language.English     : return "Consultation Number";
						case Language.Español     : return "Número de Consulta";
						case Language.Estonian    : return "Viitenumber";
						case Language.Suomea      : return "Yksilöivä viitenumero";
						case Language.Français    : return "Numéro d'identification";
						case Language.Hrvatski    : return "Referentni broj";
						case Language.Hungarian   : return "Egyedi hivatkozási szám";
						case Language.Italiano    : return "Numero di Consultazione";
						case Language.Lithuanian  : return "Nuoroda skaičius";
						case Language.Latvian     : return "Konsultācijas skaits";
						case Language.Maltese     : return "Numru Konsultazzjoni";
						case Language.Nederlands  : return "Consultatienummer";
						case Language.Polish      : return "Identyfikator zapytania";
						case Language.Português   : return "Número de Consulta";
						case Language.Romanian    : return "Numărul de identificare a solicitării";
						case Language.Slovak      : return "Identifikátor žiadosti";
						case Language.Slovenian   : return "Posvetovanje številka";
						case Language.Svenska     : return "Referensnummer";

						default : throw new InvalidParameter( ErrorMessageJ );
					}
				// IsValidVAT can produce keys above ConsultationReference when the reply has more
				// than six data rows, and passing such a key here ends in this throw.
				default : throw new InvalidParameter( ErrorMessage6 );
			}
		}

		/// <summary>
		/// Lists all seven items in enum order, which is also the order IsValidVAT assigns keys to
		/// data rows, so a caller can loop over this list to show the dictionary in order.
		/// </summary>
		public static List<DataItem> GetAllItems()
		{
			List<DataItem> lst = new List<DataItem>();
			
			lst.Add( DataItem.Status                 );
			lst.Add( DataItem.MemberState            );
			lst.Add( DataItem.VATNumber              );
			lst.Add( DataItem.TimeRequest            );
			lst.Add( DataItem.Name                   );
			lst.Add( DataItem.Address                );
			lst.Add( DataItem.ConsultationReference  );
			
			return lst;
		}

		/// <summary>
		/// Both codes are converted before the call, so a bad code raises InvalidParameter directly
		/// and is not wrapped in ServerException as it would be inside the request stage.
		/// </summary>
		public bool IsValidVAT( string strStateCode, string strVATNumber, string strLanguageCode, ref Dictionary<DataItem, string> dictResults, ref string WebMasterMessage )
		{
			return IsValidVAT( GetMemberState( strStateCode ), strVATNumber, GetLanguage( strLanguageCode ), ref dictResults, ref WebMasterMessage );
		}

		/// <summary>
		/// Returns true for a valid number and false for an invalid one, and fills dictResults with
		/// the status and the scraped rows; dictResults must be non-null because it is cleared
		/// first. Any problem ends in an exception, not in a false result.
		/// </summary>
		public bool IsValidVAT( MemberState eState, string strVATNumber, Language eLanguage, ref Dictionary<DataItem, string> dictResults, ref string WebMasterMessage )
		{
			// Clearing first means a failed call leaves the dictionary holding only what was added
			// before the throw, never entries from an earlier call.
			dictResults.Clear() ;

			// The webmaster message is reset to empty at the start of each call.
			WebMasterMessage = "" ;

			string strBody = "" ;
			
			// The service root comes from the VATValidatorServiceUrl environment variable, with a
			// built-in default host when it is unset, and the locale query parameter carries
			// GetLanguage's code. Any exception in this block, including an InvalidParameter from
			// an out-of-range enum passed to the lookups, is rethrown as ServerException with only
			// its message.
			try

			{
				/******************************************************************************************/
				/* Setup HTTP connection and streams for 1) sending request and 2) receiving response.    */
				/******************************************************************************************/
				WebRequest doRequest = WebRequest.Create( String.Format( "{0}/taxation_customs/vies/viesquer.do?locale={1}", Environment.GetEnvironmentVariable( "VATValidatorServiceUrl" ) ?? "https://ec.europa.eu", GetLanguage( eLanguage ) ) ) ;
				
				// The body below is sent as an ordinary URL-encoded form post, the same shape a
				// browser would submit.
				doRequest.Method = "POST" ;
				doRequest.ContentType = "application/x-www-form-urlencoded" ;
				// Every field is encoded on its own and joined with ampersands; the empty trader
				// fields are still sent, so the form receives every field it posts.
				ArrayList arParameters = new ArrayList();                     			  
				
				arParameters.Add( string.Format( "{0}={1}", "memberStateCode", 		          HttpUtility.UrlEncode( GetMemberState( eState ) ) ) );
				arParameters.Add( string.Format( "{0}={1}", "number", 			              HttpUtility.UrlEncode( strVATNumber ) ) );
				arParameters.Add( string.Format( "{0}={1}", "traderName",                     HttpUtility.UrlEncode( "" ) ) );
				arParameters.Add( string.Format( "{0}={1}", "traderStreet",		              HttpUtility.UrlEncode( "" ) ) );
				arParameters.Add( string.Format( "{0}={1}", "traderPostalCode",               HttpUtility.UrlEncode( "" ) ) );
				arParameters.Add( string.Format( "{0}={1}", "traderCity",                     HttpUtility.UrlEncode( "" ) ) );
				// These two come from the constructor; with the parameterless constructor they are
				// null.
				arParameters.Add( string.Format( "{0}={1}", "requesterMemberStateCode",       HttpUtility.UrlEncode( RequesterStateCode ) ) );
				arParameters.Add( string.Format( "{0}={1}", "requesterNumber",                HttpUtility.UrlEncode( RequesterVATNumber ) ) );
				arParameters.Add( string.Format( "{0}={1}", "action",                         HttpUtility.UrlEncode( "check" ) ) );
				arParameters.Add( string.Format( "{0}={1}", "check",                          HttpUtility.UrlEncode( "Verify" ) ) );
				
				// For example, a German number gives a body that starts
				// "memberStateCode=DE&number=..." and ends "&action=check&check=Verify".
				string strFields = string.Join( "&", (string[])arParameters.ToArray(typeof(string)) );
				
				// The length is set before the request stream is opened, because the header has to
				// be fixed before the body is written.
				doRequest.ContentLength = strFields.Length ; 

				// Disposing the writer flushes the body and closes the request stream, which has
				// to happen before GetResponse is called.
				using ( StreamWriter swWriter = new StreamWriter( doRequest.GetRequestStream() ) )
				{
					swWriter.Write( strFields );
				}

				// A non-success HTTP status makes GetResponse throw, and the catch below turns
				// that into a ServerException.
				HttpWebResponse doResponse = (HttpWebResponse)doRequest.GetResponse();

				// The whole reply is read into memory and trimmed; the parsing stage below then
				// works only on this string.
				using ( StreamReader srReader = new StreamReader(doResponse.GetResponseStream()) ) { strBody = srReader.ReadToEnd().Trim() ; }
			}
			catch ( Exception e )
			{
				// Only the message is kept, so the inner exception type and stack are not
				// available to callers.
				throw new ServerException( e.Message );
			}

			// Every exception in this block, including the plain Exceptions thrown with the error
			// texts, is rethrown as ParsingException with the same message.
			try
			{
				/******************************************************************************************/
				/* Extract response data that lives in the automatically generated <table> in the response*/
				/* <table id="vatResponseFormTable">																			  */
				/******************************************************************************************/
				int iBegin = strBody.IndexOf( "id=\"vatResponseFormTable\"", StringComparison.OrdinalIgnoreCase ) ;

				// With no result table, the reply is checked for the requester form field: finding
				// it means the form page came back again, which is reported as invalid input, and
				// anything else is reported as an unrecognized reply.
				if ( -1 == iBegin )
				{
					if ( -1 != strBody.IndexOf( "name=\"requesterMemberStateCode\"", StringComparison.OrdinalIgnoreCase ) ) throw new Exception( ErrorMessage0 ) ;
					else throw new Exception( ErrorMessage1 ) ;
				}

				// The search starts just past the table marker, so this finds the table's first
				// row and skips any earlier markup.
				iBegin = strBody.IndexOf( "<tr>", iBegin + 1, StringComparison.OrdinalIgnoreCase ) ;
				if ( -1 == iBegin ) throw new Exception( ErrorMessage1 ) ;

				// Everything from that first row up to, but not including, the closing table tag
				// is kept; markup after the table is dropped.
				int iEnd = strBody.IndexOf( "</table>", iBegin + 1, StringComparison.OrdinalIgnoreCase ) ;
				if ( -1 == iEnd ) throw new Exception( ErrorMessage1 ) ;

				strBody = strBody.Substring( iBegin, iEnd - iBegin ).Trim() ;

				/******************************************************************************************/
				/* Split the table data in rows.																					  */
				/******************************************************************************************/
				List<string> arRows = new List<string>() ;
				
				// Each pass cuts off the text up to and including the next closing row tag (5
				// characters), so a table of 3 rows yields 3 entries; trailing text with no
				// closing row tag throws.
				do
				{
					iEnd = strBody.IndexOf( "</tr>", StringComparison.OrdinalIgnoreCase ) ;
					if ( -1 == iEnd ) throw new Exception( ErrorMessage1 ) ;

					arRows.Add( strBody.Substring( 0, iEnd + 5 ).Trim() ) ;
					
					strBody = strBody.Substring( iEnd + 5 ).Trim() ;

				} while ( !String.IsNullOrEmpty( strBody ) );

				/******************************************************************************************/
				/* Iterate through rows and assign them to the dictionary using row number as the key.    */
				/******************************************************************************************/
				bool bValid = false ;
				// These two flags record which style class the status cell carried; once either is
				// set, later one-cell rows are not checked again.
				bool bInvalid = false ;

				// Each row's tr tags are removed and the rest is split into cells, each cell
				// keeping its own td markup for the class checks.
				foreach( string strRow in arRows )
				{
					List<string> arColumns = ExtractRowData( strRow.Replace( "<tr>", "" ).Replace( "</tr>", "" ).Trim() );

					// A one-cell row is a candidate status row; one without a validStyle or
					// invalidStyle class is skipped and adds nothing.
					if ( 1 == arColumns.Count )
					{
						if ( !bValid && !bInvalid && !dictResults.ContainsKey( DataItem.Status ) )
						{
							// The class names are matched inside the cell's raw markup, before the
							// tags are stripped.
							bValid   = ( -1 != arColumns[ 0 ].IndexOf( "class=\"validStyle\""  , StringComparison.OrdinalIgnoreCase ) ) ;
							bInvalid = ( -1 != arColumns[ 0 ].IndexOf( "class=\"invalidStyle\"", StringComparison.OrdinalIgnoreCase ) ) ;

							if ( bValid || bInvalid )
							{
								string strColumn = RemoveHtmlTags( arColumns[ 0 ] ).Trim() ;

								// Text from the first parenthesis on is dropped and a period is
								// added, so "Valid (details)" becomes "Valid.".
								if ( -1 != strColumn.IndexOf( '(' ) ) strColumn = strColumn.Substring( 0, strColumn.IndexOf( '(' ) ).Trim() + "." ;

								// If the stripped text is empty, the flags are still set but no
								// Status entry is added, which leads to the ErrorMessageA throw
								// after the loop.
								if ( !String.IsNullOrEmpty( strColumn ) ) dictResults.Add( DataItem.Status, strColumn ) ;
							}
						}
					}
					else
					{
						// Only the second cell is read; the first cell and any cells after the
						// second are ignored.
						string strValue = "" ;

						// Line-break tags are turned into newlines before the other tags are
						// stripped, so address lines stay apart.
						foreach( string strLine in RemoveHtmlTags( arColumns[ 1 ].Replace( "<br />", "\n" ).Replace( "<br>", "\n" ).Trim() ).Split( '\n' ) )
						{
							string strItem = strLine.Trim();

							// Blank lines are dropped and the rest are joined with single
							// newlines, so "Main St<br /><br />City" becomes "Main St\nCity".
							if ( !String.IsNullOrEmpty( strItem ) ) strValue += ( ( ( 0 == strValue.Length ) ? "" : "\n" ) + strItem );
						}
						
						// The key is the current entry count: after the Status entry (count 1) the
						// first data row gets MemberState, the next VATNumber, and so on. If a
						// data row comes before the status row, it takes key 0 (Status), and the
						// status row is then skipped because of the ContainsKey check.
						dictResults.Add( (DataItem)dictResults.Count, strValue );
					}
				}
				// No status row with either class was found.
				if ( !bValid && !bInvalid ) throw new Exception( ErrorMessage8 );
				// Reached only when both flags are true, which means one status cell carried both
				// classes.
				if ( bValid == bInvalid ) throw new Exception( ErrorMessage9 );
				// A class was found, but no Status entry was added by that row.
				if ( !dictResults.ContainsKey( DataItem.Status ) ) throw new Exception( ErrorMessageA );

				// Reaching this point means exactly one flag is set and a Status entry exists.
				return bValid;
			}
			catch ( Exception e )
			{
				// The ParsingException keeps only the message, so the error text is what callers
				// see.
				throw new ParsingException( e.Message );
			}
		}
		
		/******************************************************************************************/
		/* Extract table of data in the row.																				  */
		/******************************************************************************************/
		private List<string> ExtractRowData( string RowData )
		{
			// Returns one entry per cell, each entry running up to and including its closing td
			// tag; the list is never empty, because a row with no closing td throws.
			List<string> arData = new List<string>() ;

			do
			{
				int iEnd = RowData.IndexOf( "</td>", StringComparison.OrdinalIgnoreCase ) ;
				
				if ( -1 == iEnd ) throw new Exception( ErrorMessage1 ) ;
				
				// The 5 added to the index is the length of the closing td tag, so the tag stays
				// with its cell and the remainder starts just past it.
				arData.Add( RowData.Substring( 0, iEnd + 5 ).Trim() );
				
				RowData = RowData.Substring( iEnd + 5 ).Trim() ;

			} while ( !String.IsNullOrEmpty( RowData ) ) ;
			
			return arData ;

		}
		
		/******************************************************************************************/
		/* Remove HTML tags from the string.																				  */
		/******************************************************************************************/
		private string RemoveHtmlTags( string RawData )
		{
			// Removes each <...> span one at a time from the left until no angle brackets remain,
			// leaving only the text between tags.
			int iBegin = 0 ;
			int iEnd = 0 ;
			
			do
			{
				iBegin  =  RawData.IndexOf( '<' ) ;
				// The closing bracket is searched only after the opening one, so a '>' that
				// appears before any '<' is not taken as the end of that tag.
				iEnd    =  RawData.IndexOf( '>', iBegin + 1 ) ;

				// Exactly one bracket found means an unmatched bracket, which is treated as an
				// unreadable reply; for example "a > b" with no '<' throws here.
				if ( -1 == iBegin ^ -1 == iEnd ) throw new Exception( ErrorMessage1 ) ;

				// The text before the tag and the text after its '>' are joined, so "<b>Yes</b>"
				// becomes "Yes</b>" after one pass and "Yes" after the next.
				if ( -1 != iBegin ) RawData = RawData.Substring( 0, iBegin ) + RawData.Substring( iEnd + 1 ) ;
				
			} while ( -1 != iBegin || -1 != iEnd );

			// The loop exits only on a pass that finds neither bracket, so the result contains no
			// '<' or '>'.
			return RawData ;
		}
	}
}
