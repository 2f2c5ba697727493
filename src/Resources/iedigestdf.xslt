<?xml version="1.0" encoding="utf-8"?>
<!-- Plain HTML view of a difference report: the sources, then each collector's entries with the
     values of report 1 beside those of report 2. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" />
  <xsl:template match="/IEDigest">
    <html>
      <head><title><xsl:value-of select="Title" /></title></head>
      <body>
        <h1><xsl:value-of select="Title" /></h1>
        <p>Report 1: <xsl:value-of select="MainInfo/System1/Source" /><br />Report 2: <xsl:value-of select="MainInfo/System2/Source" /></p>
        <xsl:for-each select="DataCollectors/DataCollector">
          <h2><xsl:value-of select="@Name" /></h2>
          <table border="1">
            <tr><th>Name</th><th>Report 1</th><th>Report 2</th></tr>
            <xsl:for-each select="Data/*/*[not(@System = '2both')]">
              <tr>
                <td><xsl:value-of select="@Name" /></td>
                <td><xsl:if test="not(starts-with(../../../@Name, 'Xml2'))"><xsl:apply-templates select="." /></xsl:if></td>
                <td>
                  <xsl:apply-templates select="following-sibling::*[1][@System = '2both']" />
                  <xsl:if test="starts-with(../../../@Name, 'Xml2')"><xsl:apply-templates select="." /></xsl:if>
                </td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
  <!-- An entry's values: its own attributes, then the Name and text of each innermost element. -->
  <xsl:template match="*">
    <xsl:for-each select="@*[name() != 'Name' and name() != 'System']">
      <xsl:value-of select="name()" />: <xsl:value-of select="." /><br />
    </xsl:for-each>
    <xsl:for-each select=".//*[not(*)]">
      <xsl:value-of select="@Name" /><xsl:if test="@Type"> (<xsl:value-of select="@Type" />)</xsl:if>: <xsl:value-of select="." /><br />
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
