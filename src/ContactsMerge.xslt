<?xml version="1.0" encoding="utf-8"?>
<!-- Merges an updated contacts feed (parameter updateFileName) into the old one: an updated entry
     replaces the old entry with the same id, new entries are added, the others are kept. -->
<xsl:stylesheet version="1.0"
                xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:atom="http://www.w3.org/2005/Atom">
  <xsl:output method="xml" indent="yes" encoding="utf-8"/>
  <xsl:strip-space elements="*"/>

  <xsl:param name="updateFileName"/>
  <xsl:variable name="updates" select="document($updateFileName)/atom:feed/atom:entry"/>

  <xsl:template match="/atom:feed">
    <xsl:variable name="old" select="atom:entry"/>
    <xsl:copy>
      <xsl:copy-of select="@*"/>
      <xsl:copy-of select="node()[not(self::atom:entry)]"/>
      <xsl:for-each select="$old">
        <xsl:variable name="update" select="$updates[atom:id = current()/atom:id]"/>
        <xsl:choose>
          <xsl:when test="$update">
            <xsl:copy-of select="$update[1]"/>
          </xsl:when>
          <xsl:otherwise>
            <xsl:copy-of select="."/>
          </xsl:otherwise>
        </xsl:choose>
      </xsl:for-each>
      <xsl:copy-of select="$updates[not(atom:id = $old/atom:id)]"/>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
