-- Stand-in for the BPMSoft platform's database: the conversions between uniqueidentifier and text that the
-- package expects, the users table, and the sample entity tables that example/settings.json syncs with 1C.
CREATE CAST (uuid AS text) WITH INOUT AS IMPLICIT;
CREATE CAST (text AS uuid) WITH INOUT AS ASSIGNMENT;

CREATE TABLE "SysAdminUnit" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"Name" text NOT NULL DEFAULT ''
);
INSERT INTO "SysAdminUnit" ("Id", "Name") VALUES ('7f3b869f-34f3-4f20-ab4d-7480a5fdf647', 'Supervisor');

CREATE TABLE "Product" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"Name" text NOT NULL DEFAULT '',
	"Code" text NOT NULL DEFAULT '',
	"Article" text NOT NULL DEFAULT '',
	"ModifiedOn" timestamp NOT NULL DEFAULT now()
);

CREATE TABLE "Account" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"Name" text NOT NULL DEFAULT '',
	"Code" text NOT NULL DEFAULT '',
	"INN" text NOT NULL DEFAULT '',
	"Phone" text NOT NULL DEFAULT '',
	"Source" text NOT NULL DEFAULT '',
	"Category" text NOT NULL DEFAULT '',
	"MainProductId" uuid REFERENCES "Product"("Id"),
	"ModifiedOn" timestamp NOT NULL DEFAULT now()
);

CREATE TABLE "Order" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"Number" text NOT NULL DEFAULT '',
	"Date" timestamp,
	"AccountId" uuid REFERENCES "Account"("Id"),
	"Amount" numeric NOT NULL DEFAULT 0,
	"Comment" text NOT NULL DEFAULT '',
	"ModifiedOn" timestamp NOT NULL DEFAULT now()
);

CREATE TABLE "OrderProduct" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"OrderId" uuid REFERENCES "Order"("Id") ON DELETE CASCADE,
	"ProductId" uuid REFERENCES "Product"("Id"),
	"Quantity" numeric NOT NULL DEFAULT 0,
	"Amount" numeric NOT NULL DEFAULT 0,
	"ModifiedOn" timestamp NOT NULL DEFAULT now()
);

CREATE TABLE "ProductPrice" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"ProductId" uuid REFERENCES "Product"("Id"),
	"Period" timestamp,
	"Price" numeric NOT NULL DEFAULT 0,
	"ModifiedOn" timestamp NOT NULL DEFAULT now()
);
