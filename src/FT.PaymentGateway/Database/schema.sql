-- FT.PaymentGateway database (PostgreSQL): every table, the stored procedures as functions of the same names,
-- the reference data and one sample user. Amounts are in paise; column names are quoted in the page's case.

CREATE TABLE product ("nProductId" int PRIMARY KEY, "sProductName" text NOT NULL, "bMoveFrom" bool NOT NULL, "bWithdraw" bool NOT NULL);
CREATE TABLE manager ("sOMIP" text PRIMARY KEY, "nDealerId" int, "sStatus" text);
CREATE TABLE pguser ("sUserId" text PRIMARY KEY, "sGroupId" text, "sProductsAllowed" text, "bOdinUser" bool NOT NULL DEFAULT false,
    "sOMIP" text, "sManagerVersion" text, "sSessionId" text, "bInactive" bool NOT NULL DEFAULT false, "sEmailId" text);
CREATE TABLE priority_setting ("sMakerWebAdmin" text, "nPriority" int, "nProductCode" int);
CREATE TABLE unique_id ("nType" int PRIMARY KEY, "nLastId" bigint NOT NULL);
CREATE TABLE fund_request ("sTranReqId" text PRIMARY KEY, "nFromProductCode" int, "nToProductCode" int, "sUserId" text,
    "nAmount" numeric, "sCreatedBy" text, "sGroupId" text, "sStatus" text NOT NULL DEFAULT 'R', "dCreated" timestamp DEFAULT now());
CREATE TABLE ledger ("nId" serial PRIMARY KEY, "sUserId" text, "sGroupId" text, "nProductCode" int REFERENCES product,
    "nAmount" numeric, "sDescription" text, "sTranReqId" text, "sType" text, "sCreatedBy" text, "dCreated" timestamp DEFAULT now());
CREATE TABLE funds_view_row ("nOrder" int, "sSign" text, "sDescription" text);
CREATE TABLE message ("sMsgCode" text PRIMARY KEY, "sMsgText" text);
CREATE TABLE culture_name ("sName" text PRIMARY KEY, "sText" text);
CREATE TABLE disclaimer ("sPageName" text PRIMARY KEY, "sHTML" text);
CREATE TABLE periodicity ("sUserId" text, "sExchange" text, "sPeriodicity" text);

CREATE FUNCTION stp_GetUniqueID(p_type int) RETURNS bigint LANGUAGE sql AS $$
    INSERT INTO unique_id VALUES (p_type, 1)
    ON CONFLICT ("nType") DO UPDATE SET "nLastId" = unique_id."nLastId" + 1 RETURNING "nLastId" $$;

CREATE FUNCTION stp_GetManagerDealerID(p_omip text) RETURNS int LANGUAGE sql AS $$
    SELECT "nDealerId" FROM manager WHERE "sOMIP" = p_omip $$;

CREATE FUNCTION stp_GetManagerStatus(p_omip text) RETURNS text LANGUAGE sql AS $$
    SELECT "sStatus" FROM manager WHERE "sOMIP" = p_omip $$;

CREATE FUNCTION stp_PGInsertFundWithdrawalRequest(p_from int, p_to int, p_user text, p_amount float8, p_tran text, p_created text, p_group text)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO fund_request ("sTranReqId", "nFromProductCode", "nToProductCode", "sUserId", "nAmount", "sCreatedBy", "sGroupId")
    VALUES (p_tran, p_from, p_to, p_user, p_amount, p_created, p_group) $$;

-- from = to adds the amount (negative for a withdrawal) to that product; else moves it from one to the other.
CREATE FUNCTION stp_PGMoveFunds(p_from int, p_to int, p_user text, p_amount float8, p_tran text, p_type text, p_created text, p_group text)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    IF p_from = p_to THEN
        INSERT INTO ledger VALUES (DEFAULT, p_user, p_group, p_from, p_amount,
            CASE WHEN p_amount < 0 THEN 'Funds withdrawn' ELSE 'Deposit' END, p_tran, p_type, p_created);
    ELSE
        INSERT INTO ledger VALUES (DEFAULT, p_user, p_group, p_from, -p_amount, 'Funds allocated out', p_tran, p_type, p_created),
                                  (DEFAULT, p_user, p_group, p_to, p_amount, 'Funds allocated in', p_tran, p_type, p_created);
    END IF;
END $$;

-- Records a withdrawal request and moves its funds in one statement (clsPGFundAllocation.FundWithdrawal).
CREATE FUNCTION stp_PGFundWithdrawal(p_tran text, p_user text, p_group text, p_from int, p_to int, p_amount float8)
RETURNS void LANGUAGE sql AS $$
    SELECT stp_PGInsertFundWithdrawalRequest(p_from, p_to, p_user, p_amount, p_tran, p_user, p_group);
    SELECT stp_PGMoveFunds(p_from, p_to, p_user, p_amount, p_tran, 'FW', p_user, p_group) $$;

CREATE FUNCTION stp_PGCheckResponse(p_tran text) RETURNS text LANGUAGE sql AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM ledger WHERE "sTranReqId" = p_tran) THEN 'Y' ELSE 'N' END $$;

CREATE FUNCTION stp_PGUpdateFundWithdrawalStatus(p_user text, p_tran text, p_status text, p_type int) RETURNS void LANGUAGE sql AS $$
    UPDATE fund_request SET "sStatus" = p_status WHERE "sUserId" = p_user AND "sTranReqId" = p_tran $$;

-- Flag S: the product's balance; flag A: every product's, Trading first.
CREATE FUNCTION stp_PGGetAvailableBalance(p_product int, p_user text, p_flag text, p_group text)
RETURNS TABLE ("sProductName" text, "nAmount" numeric) LANGUAGE sql AS $$
    SELECT p."sProductName", COALESCE(SUM(l."nAmount"), 0) FROM product p
    LEFT JOIN ledger l ON l."nProductCode" = p."nProductId" AND l."sUserId" = p_user
    WHERE p_flag = 'A' OR p."nProductId" = p_product
    GROUP BY p."nProductId", p."sProductName" ORDER BY p."nProductId" $$;

-- The product lists: flag non_odinuser leaves Trading out (Reports), the page's flag C keeps it first.
CREATE FUNCTION stp_GetFromProductMaster(p_flag text) RETURNS TABLE ("nFromProductId" int, "sProductName" text) LANGUAGE sql AS $$
    SELECT "nProductId", "sProductName" FROM product WHERE "bMoveFrom" AND (p_flag <> 'non_odinuser' OR "nProductId" <> 1)
    ORDER BY "nProductId" $$;

CREATE FUNCTION stp_PGGetWithdrawProductMaster(p_flag text) RETURNS TABLE ("nFromProductId" int, "sProductName" text) LANGUAGE sql AS $$
    SELECT "nProductId", "sProductName" FROM product WHERE "bWithdraw" AND (p_flag <> 'non_odinuser' OR "nProductId" <> 1)
    ORDER BY "nProductId" $$;

CREATE FUNCTION stp_GetMoveToProductMaster(p_from int, p_flag text) RETURNS TABLE ("nToProductId" int, "sProductName" text) LANGUAGE sql AS $$
    SELECT "nProductId", "sProductName" FROM product WHERE "bMoveFrom" AND "nProductId" <> p_from ORDER BY "nProductId" $$;

-- The funds view of a non-ODIN user in rupees: one row a kind of movement, IPO and Mutual Fund columns.
CREATE FUNCTION stp_PGGetNonOdinUserFundsView(p_user text, p_group text)
RETURNS TABLE ("sSign" text, "sDescription" text, "nIPO" float8, "nMF" float8, "nTotal" float8) LANGUAGE sql AS $$
    SELECT r."sSign", r."sDescription",
        COALESCE(ABS(SUM(l."nAmount") FILTER (WHERE l."nProductCode" = 7)), 0) / 100,
        COALESCE(ABS(SUM(l."nAmount") FILTER (WHERE l."nProductCode" = 8)), 0) / 100,
        COALESCE(ABS(SUM(l."nAmount")), 0) / 100
    FROM funds_view_row r
    LEFT JOIN ledger l ON l."sDescription" = r."sDescription" AND l."sUserId" = p_user AND l."nProductCode" IN (7, 8)
    GROUP BY r."nOrder", r."sSign", r."sDescription" ORDER BY r."nOrder" $$;

CREATE FUNCTION stp_PGGetMsgCodeValue(p_code text) RETURNS text LANGUAGE sql AS $$
    SELECT "sMsgText" FROM message WHERE "sMsgCode" = p_code $$;

CREATE FUNCTION stp_GetCultureSpecificNames(p_name text) RETURNS text LANGUAGE sql AS $$
    SELECT COALESCE((SELECT "sText" FROM culture_name WHERE "sName" = p_name), p_name) $$;

CREATE FUNCTION stp_GetDisclaimerDetails(p_page text) RETURNS TABLE ("sPageName" text, "sHTML" text) LANGUAGE sql AS $$
    SELECT "sPageName", "sHTML" FROM disclaimer WHERE "sPageName" = p_page $$;

CREATE FUNCTION stp_PGGetUserDetails(p_user text, p_group text) RETURNS SETOF pguser LANGUAGE sql AS $$
    SELECT * FROM pguser WHERE "sUserId" = p_user $$;

CREATE FUNCTION stp_PGGetSessionId(p_user text, p_group text, p_type int) RETURNS text LANGUAGE sql AS $$
    SELECT "sSessionId" FROM pguser WHERE "sUserId" = p_user $$;

CREATE FUNCTION stp_GetAllExchangeCombinedPeriodicity(p_user text, p_version text)
RETURNS TABLE ("sExchange" text, "sPeriodicity" text) LANGUAGE sql AS $$
    SELECT "sExchange", "sPeriodicity" FROM periodicity WHERE "sUserId" = p_user $$;

CREATE FUNCTION stp_PGGetPrioritySettings(p_user text, p_maker text, p_group text) RETURNS TABLE ("nProductCode" int) LANGUAGE sql AS $$
    SELECT "nProductCode" FROM priority_setting WHERE "sMakerWebAdmin" = p_maker ORDER BY "nPriority" $$;

INSERT INTO product VALUES (1, 'Trading', true, true), (7, 'IPO', true, true), (8, 'Mutual Fund', true, true);
INSERT INTO priority_setting VALUES ('N', 1, 7), ('N', 2, 8), ('N', 3, 1);
INSERT INTO funds_view_row VALUES (1, '', 'Deposit'), (2, 'ADD', 'Funds allocated in'), (3, 'LESS', 'Funds allocated out'),
    (4, 'LESS', 'Funds withdrawn'), (5, 'LESS', 'Fund blocked for IPO'), (6, 'LESS', 'Fund blocked for MF');
INSERT INTO message VALUES
    ('PG11', 'The amount is more than the available balance.'),
    ('PG14', 'Please enter an amount greater than zero.'),
    ('PG15', 'The manager is not available. Please try again later.'),
    ('PG16', 'Funds allocated successfully.'),
    ('PG17', 'Funds could not be allocated. Please try again.'),
    ('PG20', 'The withdrawal request is placed; the shortfall is taken from Trading.'),
    ('PG21', 'Your withdrawal request is placed.'),
    ('PG22', 'The withdrawal request could not be placed. Please try again.'),
    ('PG23', 'The withdrawal could not be completed. Please contact support.'),
    ('PG25', 'The withdrawal request is placed; the shortfall is taken from your other products.'),
    ('PG26', 'Your products do not hold enough funds for this withdrawal.');
INSERT INTO culture_name VALUES ('sProductName', 'Product'), ('nAmount', 'Balance'), ('sDescription', 'Particulars'),
    ('nIPO', 'IPO'), ('nMF', 'Mutual Fund'), ('nTotal', 'Total');
INSERT INTO disclaimer VALUES
    ('FundAllocation', '<b>Disclaimer:</b> Funds moved between products can be used in the product moved to at once.'),
    ('FundWithdrawal', '<b>Disclaimer:</b> Withdrawn funds reach your bank account after the request is processed.');

-- The sample user of the README's start link: IPO and Mutual Fund allowed, a deposit and a block in each.
INSERT INTO pguser VALUES ('C1001', 'G1', '2:Mutual Fund,3:IPO', false, NULL, NULL, 'S1001', false, 'c1001@example.com');
INSERT INTO ledger ("sUserId", "sGroupId", "nProductCode", "nAmount", "sDescription", "sType", "sCreatedBy") VALUES
    ('C1001', 'G1', 7, 500000, 'Deposit', 'DP', 'C1001'), ('C1001', 'G1', 8, 300000, 'Deposit', 'DP', 'C1001'),
    ('C1001', 'G1', 7, -50000, 'Fund blocked for IPO', 'IB', 'C1001'), ('C1001', 'G1', 8, -20000, 'Fund blocked for MF', 'MB', 'C1001');
