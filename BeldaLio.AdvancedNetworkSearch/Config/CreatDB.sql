/* SQL Server schema of the search index. Configuration.CreateMsSQLDatabase runs each piece
   between two separators as one batch, after creating and using the database. Flags are bits
   ('1'/'0'). */

create table HostList (
  ID int identity(1,1) primary key,
  IP varchar(15),
  NetBiosName nvarchar(64),
  DNSName nvarchar(255),
  Workgroup nvarchar(64),
  UserName nvarchar(64),
  MAC varchar(20),
  Comment nvarchar(255),
  Exceptions nvarchar(1000),
  AddedTime datetime default getdate(),
  LastTimeActive datetime,
  LastTimePing datetime default '2000-01-01',
  LastTimeScan datetime default '2000-01-01',
  LastTimeFtpScan datetime default '2000-01-01',
  IsActive bit default 0,
  IsScaning bit default 0,
  AllowScan bit default 1,
  AllowFtpScan bit default 1,
  Size bigint default 0,
  FtpSize bigint default 0
)
GO
create index HostList_IP on HostList (IP)
GO

create table SharesName (
  ID int identity(1,1) primary key,
  Name nvarchar(255)
)
GO
create index SharesName_Name on SharesName (Name)
GO

create table SharesPath (
  PathID int identity(1,1) primary key,
  Path nvarchar(450)
)
GO
create index SharesPath_Path on SharesPath (Path)
GO

create table Shares (
  HostID int,
  PathID int,
  NameID int,
  Type smallint,
  Size bigint,
  Extension nvarchar(10),
  IsActive bit default 0,
  AddedTime datetime,
  LastTimeScan datetime
)
GO
create index Shares_Host on Shares (HostID, PathID)
GO
create index Shares_Name on Shares (NameID)
GO

create table FtpShares (
  HostID int,
  PathID int,
  NameID int,
  Type smallint,
  Size bigint,
  Extension nvarchar(10),
  IsActive bit default 0,
  AddedTime datetime,
  LastTimeScan datetime
)
GO
create index FtpShares_Host on FtpShares (HostID, PathID)
GO
create index FtpShares_Name on FtpShares (NameID)
GO

create table Mp3Tegs (
  HostID int,
  PathID int,
  NameID int,
  Size bigint,
  Title nvarchar(255),
  Artist nvarchar(255),
  Albom nvarchar(255),
  Genre smallint,
  Year int,
  IsActive bit default 0
)
GO
create index Mp3Tegs_Host on Mp3Tegs (HostID, PathID)
GO

create table List_words (
  word_id int identity(1,1) primary key,
  word nvarchar(25)
)
GO
create index List_words_word on List_words (word)
GO

create table List_accordance (
  document_id int,
  word_id int
)
GO
create index List_accordance_doc on List_accordance (document_id, word_id)
GO

/* The id of a path, stored the first time it is seen. */
create procedure AddPathToBase @Path nvarchar(450)
as
begin
  set nocount on
  declare @id int
  select top 1 @id = PathID from SharesPath where Path = @Path
  if (@id is null)
  begin
    insert into SharesPath (Path) values (@Path)
    set @id = scope_identity()
  end
  select @id
end
GO

/* The id of a file or folder name, stored the first time it is seen. */
create procedure AddName @Name nvarchar(255), @NameID int output
as
begin
  set nocount on
  set @NameID = null
  select top 1 @NameID = ID from SharesName where Name = @Name
  if (@NameID is null)
  begin
    insert into SharesName (Name) values (@Name)
    set @NameID = scope_identity()
  end
end
GO

/* Stages the '/'-terminated names, sizes and extensions of one folder of a scan (IsActive 0,
   stamped with the scan time) into Shares, or FtpShares when @Ftp is 1, and returns their name
   ids in the same order. */
create procedure AddSharesToTable @Names nvarchar(max), @Sizes nvarchar(max), @Exts nvarchar(max),
  @PathID int, @HostID int, @Type int, @Ftp bit
as
begin
  set nocount on
  declare @ids varchar(max), @p int, @q int, @r int, @nameid int, @now datetime
  set @ids = ''
  set @now = getdate()
  set @p = charindex('/', @Names)
  while (@p > 0)
  begin
    set @q = charindex('/', @Sizes)
    set @r = charindex('/', @Exts)
    declare @name nvarchar(255)
    set @name = substring(@Names, 1, @p - 1)
    exec AddName @name, @nameid output
    if (@Ftp = 1)
      insert into FtpShares (HostID, PathID, NameID, Type, Size, Extension, IsActive, LastTimeScan)
        values (@HostID, @PathID, @nameid, @Type, substring(@Sizes, 1, @q - 1), substring(@Exts, 1, @r - 1), 0, @now)
    else
      insert into Shares (HostID, PathID, NameID, Type, Size, Extension, IsActive, LastTimeScan)
        values (@HostID, @PathID, @nameid, @Type, substring(@Sizes, 1, @q - 1), substring(@Exts, 1, @r - 1), 0, @now)
    set @ids = @ids + convert(varchar, @nameid) + '/'
    set @Names = substring(@Names, @p + 1, len(@Names))
    set @Sizes = substring(@Sizes, @q + 1, len(@Sizes))
    set @Exts = substring(@Exts, @r + 1, len(@Exts))
    set @p = charindex('/', @Names)
  end
  select @ids
end
GO

create procedure AddSharesToBase @Names nvarchar(max), @Sizes nvarchar(max), @Exts nvarchar(max),
  @PathID int, @HostID int, @Type int
as
  exec AddSharesToTable @Names, @Sizes, @Exts, @PathID, @HostID, @Type, 0
GO

create procedure AddSharesToFtpBase @Names nvarchar(max), @Sizes nvarchar(max), @Exts nvarchar(max),
  @PathID int, @HostID int, @Type int
as
  exec AddSharesToTable @Names, @Sizes, @Exts, @PathID, @HostID, @Type, 1
GO

/* Stages the tags of the MP3 files of one folder; a name id of 0 (names not indexed) is looked
   up by the file name. */
create procedure AddMp3Files @Names nvarchar(max), @Sizes nvarchar(max), @NameIDs nvarchar(max),
  @Artists nvarchar(max), @Titles nvarchar(max), @Alboms nvarchar(max), @Yeas nvarchar(max),
  @Genres nvarchar(max), @PathID int, @HostID int
as
begin
  set nocount on
  declare @p int, @nameid int, @name nvarchar(255)
  set @p = charindex('/', @Names)
  while (@p > 0)
  begin
    set @nameid = substring(@NameIDs, 1, charindex('/', @NameIDs) - 1)
    if (@nameid = 0)
    begin
      set @name = substring(@Names, 1, @p - 1)
      exec AddName @name, @nameid output
    end
    insert into Mp3Tegs (HostID, PathID, NameID, Size, Title, Artist, Albom, Genre, Year, IsActive)
      values (@HostID, @PathID, @nameid,
              substring(@Sizes, 1, charindex('/', @Sizes) - 1),
              substring(@Titles, 1, charindex('/', @Titles) - 1),
              substring(@Artists, 1, charindex('/', @Artists) - 1),
              substring(@Alboms, 1, charindex('/', @Alboms) - 1),
              substring(@Genres, 1, charindex('/', @Genres) - 1),
              substring(@Yeas, 1, charindex('/', @Yeas) - 1), 0)
    set @Names = substring(@Names, @p + 1, len(@Names))
    set @Sizes = substring(@Sizes, charindex('/', @Sizes) + 1, len(@Sizes))
    set @NameIDs = substring(@NameIDs, charindex('/', @NameIDs) + 1, len(@NameIDs))
    set @Artists = substring(@Artists, charindex('/', @Artists) + 1, len(@Artists))
    set @Titles = substring(@Titles, charindex('/', @Titles) + 1, len(@Titles))
    set @Alboms = substring(@Alboms, charindex('/', @Alboms) + 1, len(@Alboms))
    set @Yeas = substring(@Yeas, charindex('/', @Yeas) + 1, len(@Yeas))
    set @Genres = substring(@Genres, charindex('/', @Genres) + 1, len(@Genres))
    set @p = charindex('/', @Names)
  end
end
GO
