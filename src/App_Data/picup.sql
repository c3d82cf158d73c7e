-- The Picup database on PostgreSQL with PostGIS: the tables of the model's store schema (Models/Picup.ssdl)
-- and its two functions. Applied by the start and test commands; safe to apply again.
CREATE EXTENSION IF NOT EXISTS postgis;
CREATE SCHEMA IF NOT EXISTS dbo;

CREATE TABLE IF NOT EXISTS dbo."Locations" (
    "LocationId" serial PRIMARY KEY,
    "LocationName" text,
    "GpsLocation_Bin" bytea);

CREATE TABLE IF NOT EXISTS dbo."Events" (
    "EventId" serial PRIMARY KEY,
    "EventName" text,
    "StartDate" timestamp NOT NULL,
    "EndDate" timestamp NOT NULL,
    "OwnerId" bigint NOT NULL,
    "tempOwnerId" text,
    "LocationId_FK" int NOT NULL);

CREATE TABLE IF NOT EXISTS dbo."Pics" (
    "PicId" serial PRIMARY KEY,
    "Description" text,
    "UserId_FK" bigint NOT NULL,
    "EventId_FK" int NOT NULL,
    "Link" text,
    "DateTaken" timestamp NOT NULL,
    "GpsLocation_Bin" bytea,
    "ThumbLink" text,
    "MidQLink" text,
    "Heading" float8,
    "Altitude" float8,
    "UserId" text);

CREATE TABLE IF NOT EXISTS dbo."Comments" (
    "CommentId" serial PRIMARY KEY,
    "PicId_FK" int NOT NULL);

CREATE TABLE IF NOT EXISTS dbo."Users" (
    "FacebookId" varchar(450) PRIMARY KEY,
    "UserId" text);

-- The points are WKB (x longitude, y latitude); distances in metres on the WGS 84 spheroid.
CREATE OR REPLACE FUNCTION dbo."IsLocationExistsInRadius"("Lat" float8, "Long" float8, "Radius" int)
RETURNS SETOF dbo."Locations" LANGUAGE sql STABLE AS $$
    SELECT * FROM dbo."Locations" l
    WHERE ST_DWithin(ST_SetSRID(ST_GeomFromWKB(l."GpsLocation_Bin"), 4326)::geography,
                     ST_SetSRID(ST_MakePoint("Long", "Lat"), 4326)::geography, "Radius")
$$;

CREATE OR REPLACE FUNCTION dbo."GetEventsInRadius"("Lat" float8, "Long" float8, "Radius" int)
RETURNS TABLE("EventId" int, "EventName" text) LANGUAGE sql STABLE AS $$
    SELECT e."EventId", e."EventName"
    FROM dbo."Events" e JOIN dbo."IsLocationExistsInRadius"("Lat", "Long", "Radius") l ON l."LocationId" = e."LocationId_FK"
$$;
