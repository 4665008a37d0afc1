-- The import service's database (PostgreSQL). Loaded by setup.sh; can be loaded again without losing data.
CREATE SCHEMA IF NOT EXISTS dbo;
