/*
 * Checks entries for a list of site names and network blocks. A single regular expression, built
 * once from IPv4, IPv6 and DNS-name pieces, decides the format. A leading "^" is allowed and
 * ignored by the match, and the inherited Duplicate check rejects repeated entries. Normalize
 * trims and lowercases entries, and Defaultize adds a wildcard scheme so that a bare name can
 * match.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ValneMex.Properties;
using System.Text.RegularExpressions;

namespace Bralara
{
  public class SiteNameAndNetblockValidator : RegistryTableValidator
  {
    private static string MakeSiteExpression() {
      // ipv4 subexpression
      var ipv4Byte    = "(25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])";          // ipv4 octet
      var ipv4Address = "("+ipv4Byte+"\\."+ipv4Byte+"\\."+ipv4Byte+"\\."+ipv4Byte+")"; // ipv4 address
      var ipv4Netmask = "(3[0-2]|[1-2]?[0-9])";                               // group=9 network prefix bits
      var ipv4Netblock = "("+ipv4Address+"(/"+ipv4Netmask+")?)";

      // ipv6 subexpression
      var ipv6HexStr       = "[0-9a-fA-F]{1,4}";
      var ipv6Full         = "("+ipv6HexStr+"(:"+ipv6HexStr+"){7})";              // 8 consecutive words
      var ipv6Leading      = "(?!:*("+ipv6HexStr+":+){7}"+ipv6HexStr+")";         // negative match (no 8-word case)
      // A compressed address needs a "::" somewhere, as in "fe80::1" or "::". The lookahead stops
      // a compressed form from also holding eight words.
      var ipv6Padding      = "(((" + ipv6HexStr + ":)+|:)((:" + ipv6HexStr + ")+|:))"; // padding of medial ":"
      var ipv6Address      = "(" + ipv6Full + "|" + ipv6Leading + ipv6Padding +")";
      var ipv6Netmask      = "(12[0-8]|1[0-1][0-9]|[0-9]?[0-9])";                  // network prefix bits
      var ipv6Netblock     = "("+ipv6Address+"(/"+ipv6Netmask+")?)";

      // dns name subexpressions
      var dnsNameHead  = "([a-zA-Z0-9_][a-zA-Z0-9_-]{0,62})";
      // The last label must start with a letter or underscore, while earlier labels may start with
      // a digit. "*" or "+" may stand in for any earlier label or for the whole name.
      var dnsNameTail  = "([a-zA-Z_][a-zA-Z0-9_-]{0,62})";
      var dnsWildCard  = @"(\*|\+|" + dnsNameHead + ")";
      var dnsName      = "("+dnsWildCard+"|("+dnsWildCard+"\\.)*"+dnsNameTail+")";
      var dnsMatchScheme =  "("+dnsWildCard+"://)";
      var dnsNameMatch   =  "("+dnsMatchScheme+dnsName+")";
      var dnsAddrMatch   =  "("+dnsMatchScheme+"\\["+ipv6Address+"\\])";

      // combined matching expression
      return "^\\^?("+ipv4Netblock +"|"
                     +dnsNameMatch+"|"
                     +ipv6Netblock+"|"
                     +dnsAddrMatch+")$";
    }
    /// <summary>
    /// Built once when the type is first used and shared by all instances.
    /// </summary>
    private static Regex SiteRe = new Regex(MakeSiteExpression());

    public override Boolean Validate(String v, String[] values, int index, Boolean warn) {
      // Only the pattern match ignores the caret; the duplicate check below still sees it.
      var verify = v.StartsWith("^") ? v.Substring(1) : v;
      if(!SiteRe.IsMatch(verify)) {
        if(warn)
          MessageBox.Show(Resources.BadDomainNameOrNetblockFormat, Resources.BadDomainNameOrNetblockCaption, MessageBoxButton.OK, MessageBoxImage.Hand);
        return false;
      }
      if(Duplicate(v, values, index)) {
        if(warn)
          MessageBox.Show(Resources.BadDuplicateValue+"\t\t\t", Resources.BadDomainNameOrNetblockCaption, MessageBoxButton.OK, MessageBoxImage.Hand);
        return false;
      }
      return true;
    }

    public override String Normalize(String v) {
      return v.Trim().ToLower();
    }

    /// <summary>
    /// Force an invalid rule to be valid with minimal information loss
    /// </summary>
    public override String Defaultize(String v) {
      // For example, "intranet" fails the expression on its own, but "*://intranet" passes.
      // Likewise "^intranet" becomes "^*://intranet".
      if(v.StartsWith("^")) {
        return "^*://" + v.Substring(1);
      } else {
        return "*://" + v;
      }
    }
  }
}
